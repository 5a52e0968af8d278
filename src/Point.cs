/*
 * Stores an Int64 T and doubles X, Y, W and H; the constructor also sets A to W times H, so W 2
 * and H 3 give A 6.
 */
using System;

namespace MotorSkill
{
    class Point
    {
        public Int64 T { get; set; }
        public Double X { get; set; }
        public Double Y { get; set; }
        public Double W { get; set; }
        public Double H { get; set; }
        public Double A { get; set; }

        public Point(Int64 T, Double X, Double Y, Double W, Double H)
        {
            this.T = T;
            this.X = X;
            this.Y = Y;
            this.W = W;
            this.H = H;
            this.A = W * H;
        }
    }
}
