/*
 * Divides the smaller magnitude by the larger so the squared ratio stays at most 1: a=3, b=4 gives
 * r=0.75, then 4*sqrt(1.5625)=5; both zero returns 0.
 */
using System;

namespace TaskFramework.Utils.JAMA
{
	internal class Maths
	{		
		/// sqrt(a^2 + b^2) without under/overflow.
		public static double Hypot(double a, double b)
		{
			double r;
		
			if (Math.Abs(a) > Math.Abs(b))
			{
				r = b / a;
				r = Math.Abs(a) * (double) Math.Sqrt(1 + r * r);
			}
			else if (b != 0)
			{
				r = a / b;
				r = Math.Abs(b) * (double) Math.Sqrt(1 + r * r);
			}
			else
			{
				r = 0.0;
			}
			return r;
		}
	}
}
