/*
 * Tests ExperimentConfig. They cover loading the shipped XML and building trials, trial order with
 * and without randomization, turning an object into an XML line and that line into CSV, and the
 * date text format.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Xunit;

namespace MotorSkill
{
    public class ExperimentConfigTests
    {
        /// <summary>
        /// Builds a config whose conditions carry only names, which is enough for loadTrials
        /// ordering.
        /// </summary>
        private static ExperimentConfig configWith(bool isRandomized, int trialsPerCondition, params string[] conditionNames)
        {
            return new ExperimentConfig()
            {
                isRandomized = isRandomized,
                trialsPerCondition = trialsPerCondition,
                conditions = conditionNames.Select(n => new Condition() { name = n }).ToArray(),
            };
        }

        [Fact]
        public void ShippedConfigLoadsAsTheWindowDoesAndEveryImageExists()
        {
            ExperimentConfig config;
            // The path is relative to the working directory, so config and img must sit beside the
            // test run.
            using (var fileStream = File.OpenRead(Path.Combine("config", "config.xml")))
            {
                config = (ExperimentConfig)new XmlSerializer(typeof(ExperimentConfig)).Deserialize(fileStream);
            }
            config.loadTrials();

            Assert.NotEmpty(config.subjects);
            Assert.All(config.subjects, s => Assert.False(string.IsNullOrEmpty(s.name)));
            // loadTrials makes trialsPerCondition trials for each condition.
            Assert.Equal(config.conditions.Length * config.trialsPerCondition, config.trials.Length);
            Assert.All(config.conditions, c => Assert.True(File.Exists(Path.Combine("img", c.image)), c.image));
        }

        [Fact]
        public void FixedOrderGroupsTrialsByCondition()
        {
            ExperimentConfig config = configWith(false, 3, "a", "b");
            config.loadTrials();

            // Two conditions and 3 trials each give a,a,a,b,b,b, with trial numbers restarting at
            // 1 for each condition.
            Assert.Equal(new[] { "a", "a", "a", "b", "b", "b" }, config.trials.Select(t => t.condition.name));
            Assert.Equal(new[] { 1, 2, 3, 1, 2, 3 }, config.trials.Select(t => t.trialNumberInCondition));
            Assert.All(config.trials, t => Assert.Equal(Trial.EXPLANATORY, t.state));
        }

        [Fact]
        public void RandomizedOrderHoldsEveryConditionOnceInEachBlock()
        {
            // Three conditions and 4 trials give 12 trials in 4 blocks of 3.
            ExperimentConfig config = configWith(true, 4, "a", "b", "c");
            config.loadTrials();

            Assert.Equal(12, config.trials.Length);
            for (int block = 0; block < 4; block++)
            {
                Trial[] trials = config.trials.Skip(block * 3).Take(3).ToArray();
                // Names are sorted before comparing, so any order inside a block passes as long as
                // each condition appears once.
                Assert.Equal(new[] { "a", "b", "c" }, trials.Select(t => t.condition.name).OrderBy(n => n));
                Assert.All(trials, t => Assert.Equal(block + 1, t.trialNumberInCondition));
                Assert.All(trials, t => Assert.Equal(Trial.EXPLANATORY, t.state));
            }
        }

        [Fact]
        public void ObjectBecomesAnXmlLineAndThatLineCsv()
        {
            string line = ExperimentConfig.convertObjectToXML(new Log("select subject", "subject01", 42));

            // The attributes appear in constructor order. The CSV keeps only the values, each
            // followed by a semicolon, the last included.
            Assert.Equal("<Log action=\"select subject\" value=\"subject01\" timestamp=\"42\" />", line);
            Assert.Equal("select subject;subject01;42;", ExperimentConfig.convertXMLToCSV(line));
        }

        [Fact]
        public void DateBecomesTextAndBackAndOtherTextGivesMinValue()
        {
            DateTime date = new DateTime(2026, 12, 13, 9, 5, 7, 123);

            // The time part uses dots, not colons.
            Assert.Equal("2026-12-13 09.05.07.123", ExperimentConfig.DateToString(date));
            Assert.Equal(date, ExperimentConfig.StringToDate("2026-12-13 09.05.07.123"));
            // Text in any other format yields DateTime.MinValue rather than an exception.
            Assert.Equal(DateTime.MinValue, ExperimentConfig.StringToDate("2026-12-13 09:05:07"));
        }
    }
}
