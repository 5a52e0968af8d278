/*
 * Builds an experiment's trial list from its conditions and holds static helpers used elsewhere: a
 * millisecond clock, date text in one fixed format, conversion of an object to a single XML
 * element and back, and XML-to-CSV flattening. loadTrials must run after conditions and
 * trialsPerCondition are set, and it replaces trials on every call. The XML helpers work by
 * position, so attribute order must line up with the target type's members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.ComponentModel;
using System.Windows;
using System.Globalization;

namespace MotorSkill
{
    public class ExperimentConfig
    {
        public bool isRandomized { get; set; }
        public int trialsPerCondition { get; set; }

        public Subject[] subjects { get; set; }
        public Condition[] conditions { get; set; }

        public Trial[] trials { get; set; }

        /// <summary>
        /// Lays trials out in condition blocks first. With 3 conditions and 2 per condition,
        /// indices 0 and 1 get condition 0 numbered 1 and 2, and indices 2 and 3 get condition 1.
        /// Every trial starts EXPLANATORY with a zero repetition counter.
        /// </summary>
        public void loadTrials()
        {
            int numberOfConditions = conditions.Length;
            int trialSize = numberOfConditions * trialsPerCondition;

            trials = new Trial[trialSize];

            for (int i = 0; i < numberOfConditions; i++)
            {
                for (int j = 0; j < trialsPerCondition; j++)
                {
                    trials[(i * trialsPerCondition) + j] = new Trial();
                    trials[(i * trialsPerCondition) + j].condition = conditions[i];
                    trials[(i * trialsPerCondition) + j].trialNumberInCondition = j + 1;
                    trials[(i * trialsPerCondition) + j].state = Trial.EXPLANATORY;
                    trials[(i * trialsPerCondition) + j].repetitionCounter = 0;
                }
            }

            // Rewrites the layout as trialsPerCondition rounds of one trial per condition. Each
            // round shuffles the conditions array in place, so callers see it reordered, then
            // fills slots numberOfConditions*i onward, all numbered i+1. With 3 conditions, slots
            // 3 to 5 hold round two, each numbered 2.
            if (isRandomized)
            {                
                Random random = new Random();

                for (int i = 0; i < trialsPerCondition; i++)
                {            

                    for (int j = 0; j < (numberOfConditions* 2); j++)
                    {
                        int ix = random.Next(0, numberOfConditions);
                        int jy = random.Next(0, numberOfConditions);

                        // Drawing the same index twice skips the swap, so a round can make fewer
                        // than numberOfConditions*2 swaps.
                        if (ix != jy)
                        {                         
                            Condition itemAux = conditions[ix];
                            conditions[ix] = conditions[jy];
                            conditions[jy] = itemAux;
                        }
                    }

                    

                    for (int j = 0; j < numberOfConditions; j++)
                    {
                        trials[(numberOfConditions * i) + j].condition = conditions[j];
                        trials[(numberOfConditions * i) + j].trialNumberInCondition = i + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Get the current datetime in milliseconds, used to timestamp each event in each trial
        /// </summary>
        /// <returns>Current ms datetime</returns>
        public static long getMsDateTime()
        {
            // Divides local-time ticks of 100 ns by 10,000, giving milliseconds counted from
            // DateTime's zero point rather than the Unix epoch.
            return DateTime.Now.Ticks / System.TimeSpan.TicksPerMillisecond;
        }

        static string dateTimeStringFormat = "yyyy-MM-dd HH.mm.ss.fff";
        static CultureInfo dateTimeCultureInfo = CultureInfo.CurrentCulture;

        /// <summary>
        /// conversion between date and strings using the format constants provided by dateTimeStringFormat and the CultureInfo provided by dateTimeCultureInfo
        /// </summary>
        /// <param name="stringDT">date provided in string format</param>
        /// <returns>the same date but in DateTime format</returns>
        public static DateTime StringToDate(string stringDT)
        {

            DateTime dt;

            // The TryParseExact result is ignored, so text that does not match the format yields
            // DateTime.MinValue instead of an exception.
            DateTime.TryParseExact(stringDT, dateTimeStringFormat, dateTimeCultureInfo, DateTimeStyles.None, out dt);
            return dt;
        }

        /// <summary>
        /// conversion between date and strings using the format constants provided by dateTimeStringFormat and CultureInfo provided by dateTimeCultureInfo
        /// </summary>
        /// <param name="dt">date in DateTime format</param>
        /// <returns>the same date but in string format</returns>
        public static string DateToString(DateTime dt)
        {
            return dt.ToString(dateTimeStringFormat, dateTimeCultureInfo);
        }

        /// <summary>
        /// Names the element after the runtime type's short name and adds one attribute per public
        /// property from its ToString text, so every property needs a non-null value.
        /// </summary>
        public static string convertObjectToXML(object dataFrame) 
        {
            
            XmlDocument dataXmlDocument = new XmlDocument();
            XmlElement dataXMLEl = dataXmlDocument.CreateElement(dataFrame.GetType().Name);                     

            PropertyInfo[] properties = dataFrame.GetType().GetProperties();
           

            foreach (PropertyInfo pr in properties)
            {
                
                string myvalue = pr.GetValue(dataFrame).ToString();
                // Double values are rewritten with five decimals, so 0.123456789 becomes 0.12346;
                // parsing and formatting both use the current culture.
                if (pr.PropertyType.ToString().Contains("Double"))
                {                                                                                     
                    myvalue = (Double.Parse( pr.GetValue(dataFrame).ToString())).ToString("0.00000");                     
                }
                dataXMLEl.SetAttribute(pr.Name, myvalue);

            }

            return dataXMLEl.OuterXml;
        }

        /// <summary>
        /// namespaceName plus the element name must resolve through Type.GetType. Attribute n is
        /// converted with the TypeConverter of field n, and the results go positionally to a
        /// matching constructor.
        /// </summary>
        public static object convertXMLToObject(string namespaceName, string lineXML) 
        {
            XElement dataXML = XElement.Parse(lineXML);
            string dataType = dataXML.Name.LocalName;
            Type type = Type.GetType(namespaceName + "." + dataType);


            
            FieldInfo[] fields = type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

            int fieldCount = fields.Count();
            IEnumerable<XAttribute> attributes = dataXML.Attributes();
            int attributeCount = attributes.Count();
            object[] values = new object[attributeCount];
            for (int n = 0; n < fieldCount; n++)
            {
                TypeConverter converter = TypeDescriptor.GetConverter(fields[n].FieldType);
                 
                values[n] = converter.ConvertFromString(attributes.ElementAt(n).Value);
            }
            
            return Activator.CreateInstance(type, values);
            
        }

        /// <summary>
        /// Values come out in document order, each followed by a semicolon: attributes holding 1
        /// and 2 give 1;2;, and an element with no attributes gives an empty string.
        /// </summary>
        public static string convertXMLToCSV(string lineXML) 
        {
            string dataString = "";
            XElement dataXML = XElement.Parse(lineXML);
            IEnumerable<XAttribute> attributes = dataXML.Attributes();
            int attributeCount = attributes.Count();
            for (int n = 0; n < attributeCount; n++)
            {
                dataString += attributes.ElementAt(n).Value + ";";              
            }

            return dataString;
        }

    }

    public class Subject
    {
        public string name { get; set; }
    }

    public class Condition
    {
        public string name { get; set; }
        public string image { get; set; }
        public string word { get; set; }   
    }

    /// <summary>
    /// state holds one of the three int constants; loadTrials starts each trial at EXPLANATORY.
    /// </summary>
    public class Trial
    {
        public readonly static int EXPLANATORY = 0;
        public readonly static int ACTIVE = 1;
        public readonly static int FINISHED = 2;

        public Condition condition { get; set; }
        public int trialNumberInCondition { get; set; }
        public int state { get; set; }
        public int repetitionCounter { get; set; }    
    }

    public class Log
    {
        public string action { get; set; }
        public string value { get; set; }
        public long timestamp { get; set; }

        /// <summary>
        /// Sets all three values in one step.
        /// </summary>
        public Log(string action, string value, long timestamp)
        {
            this.action = action;
            this.value = value;
            this.timestamp = timestamp;
        }
    }
}
