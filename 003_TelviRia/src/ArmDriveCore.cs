using System;

namespace TelviRia {
	// Per-joint dynamics for the control arm, for N joints, each independent.
	// Pure math; the Unity shell converts degrees.
	//
	// RATE: each joint's rate follows the commanded rate through two first-order
	// lags of time constant Tau, and the angle integrates it within the limits.
	// GOTO: a fixed-time move from the current angles to a goal that starts and
	// lands at zero rate (min-jerk, or a trigonometric profile with blend tb).
	public class ArmDriveCore {
		public const int RATE = 0;
		public const int GOTO = 1;
		// Shortest move, in seconds.
		public const double GOTO_TMIN = 4;

		public int N;
		public double[] Th, R1, R2, Rin, Lo, Hi, Lead;
		// The move in hand: start and goal angles.
		public double[] G0, G1;
		// A held joint does not move and has zero rate.
		public bool[] Held;
		public int Mode;
		public double Gt, GB;
		public double Tau = 0.3;
		public double GT = 1;
		public bool GDone = true;
		public ArmDriveCore(int n){
			N = n;
			Th = new double[n]; R1 = new double[n]; R2 = new double[n]; Rin = new double[n];
			Lo = new double[n]; Hi = new double[n]; Lead = new double[n];
			G0 = new double[n]; G1 = new double[n];
			Held = new bool[n];
			// ±1e9 acts as no limit until the shell sets real limits.
			for(int i = 0; i < n; i++){ Lo[i] = -1e9; Hi[i] = 1e9; }
		}
		public void Seed(int i, double th){
			Th[i] = th; R1[i] = 0; R2[i] = 0; Rin[i] = 0;
			// During a move, the rest of the path is measured from the reseeded angle, and the
			// elapsed time is kept.
			if(Mode == GOTO && !GDone) G0[i] = th;
		}
		// From a rate command. A move being cancelled hands its current rate to
		// the lags, so the joint carries on smoothly from where the move was.
		public void SetRates(double[] r, double tau){
			if(Mode == GOTO){
				for(int i = 0; i < N; i++) R1[i] = R2[i];
			}
			Mode = RATE;
			GDone = true;
			// Floored so the lag factor exp(-dt/Tau) stays defined and well away from a step.
			Tau = Math.Max(0.02, tau);
			// A missing, short or NaN entry commands a rate of 0.
			for(int i = 0; i < N; i++) Rin[i] = (r != null && i < r.Length && !double.IsNaN(r[i])) ? r[i] : 0;
		}
		public void Goto(double[] goal, double T){
			Goto(goal, T, 0);
		}
		// From a goal. T is the move's duration, floored at GOTO_TMIN; tb is the
		// blend of the trigonometric profile, or 0 for min-jerk.
		public void Goto(double[] goal, double T, double tb){
			Mode = GOTO; GDone = false; Gt = 0;
			GT = Math.Max(GOTO_TMIN, T);
			// The blend is kept only if both ramps fit. For T=4, tb=1.5 is kept, while tb=2 falls
			// back to min-jerk.
			GB = (tb > 0 && 2*tb < GT) ? tb : 0;
			for(int i = 0; i < N; i++){
				G0[i] = Th[i];
				// The goal is clamped here because the GOTO tick never checks the limits.
				G1[i] = (goal != null && i < goal.Length && !double.IsNaN(goal[i])) ? Clamp(goal[i], Lo[i], Hi[i]) : Th[i];
				Rin[i] = 0; R1[i] = 0; R2[i] = 0;
			}
		}
		// The min-jerk polynomial over [0,1] and its derivative. Start and end
		// have zero velocity and acceleration.
		public static double MinJerk(double u){ return u <= 0 ? 0.0 : (u >= 1 ? 1.0 : u*u*u*(10 - 15*u + 6*u*u)); }
		public static double MinJerkD(double u){
			if(u <= 0 || u >= 1) return 0.0;
			double a = u*(1 - u);
			// The peak is 30/16 = 1.875, at u=0.5.
			return 30*a*a;
		}
		// Duration of a min-jerk move of travel dq whose peak rate is rmax.
		public static double GotoTime(double dq, double rmax){
			// For example, dq=90 and rmax=30 gives 5.625 s. Goto floors any time below GOTO_TMIN.
			return rmax <= 0 ? 0 : 1.875*Math.Abs(dq)/rmax;
		}
		// The trigonometric speed profile over [0,T], as a fraction of the travel:
		// a smooth ramp up over tb, a constant rate, a smooth ramp down over tb.
		// s is the fraction travelled, sd its rate. With tb <= 0 it is min-jerk.
		public static double Smooth(double x){ return (x <= 0 || x >= 1) ? ((x > 0) ? 1.0 : 0.0) : x*x*(3 - 2*x); }
		public static double SmoothI(double x){ return x <= 0 ? 0.0 : (x >= 1 ? 0.5 : x*x*x*(1 - 0.5*x)); }
		public static void Profile(double t, double T, double tb, out double s, out double sd){
			if(tb <= 0){ double u = t/T; s = MinJerk(u); sd = MinJerkD(u)/T; return; }
			// b is the cruise rate, chosen so the total travel is 1. Each ramp covers b*tb/2. For
			// T=10 and tb=2, b=1/8.
			double b = 1/(T - tb);
			if(t <= 0){ s = 0; sd = 0; return; }
			if(t >= T){ s = 1; sd = 0; return; }
			if(t < tb){ s = b*tb*SmoothI(t/tb); sd = b*Smooth(t/tb); return; }
			if(t <= T - tb){ s = b*(tb/2 + t - tb); sd = b; return; }
			s = 1 - b*tb*SmoothI((T - t)/tb); sd = b*Smooth((T - t)/tb);
		}

		public void Tick(double dt){
			if(dt <= 0) return;
			if(Mode == GOTO){
				Gt += dt;
				double u = Gt/GT;
				double s, sd;
				Profile(Gt, GT, GB, out s, out sd);
				for(int i = 0; i < N; i++){
					// A held joint keeps its angle while the move's clock runs. Once released, it
					// jumps to the path position on the next tick.
					if(Held[i]){ R1[i] = 0; R2[i] = 0; continue; }
					double span = G1[i] - G0[i];
					Th[i] = G0[i] + span*s;
					R2[i] = span*sd;
					R1[i] = R2[i];
				}
				// The last tick may pass GT. Profile then gives s=1, so the joint lands exactly on
				// G1.
				if(u >= 1) GDone = true;
				return;
			}
			double f = Math.Exp(-dt/Tau);
			for(int i = 0; i < N; i++){
				if(Held[i]){ R1[i] = 0; R2[i] = 0; continue; }
				// Two exact first-order lag steps in series, R1 toward Rin and then R2 toward the
				// new R1, stay stable for any dt.
				double r1 = Rin[i] + (R1[i] - Rin[i])*f;
				R2[i] = r1 + (R2[i] - r1)*f;
				R1[i] = r1;
				double th = Th[i] + R2[i]*dt;
				if(th <= Lo[i]){
					th = Lo[i];
					// Rates are zeroed only when they push outward, so a joint can still drive
					// back off its limit.
					if(R2[i] < 0){ R1[i] = 0; R2[i] = 0; }
				}
				if(th >= Hi[i]){
					th = Hi[i];
					if(R2[i] > 0){ R1[i] = 0; R2[i] = 0; }
				}
				Th[i] = th;
			}
		}
		public double Target(int i){
			return Clamp(Th[i] + R2[i]*Lead[i], Lo[i], Hi[i]);
		}
		// True when there is nothing left for the tick to do, which in GOTO mode
		// is "the move has ended".
		public bool AtRest(double eps){
			if(Mode == GOTO) return GDone;
			for(int i = 0; i < N; i++) if(Math.Abs(R2[i]) > eps || Math.Abs(R1[i]) > eps || Math.Abs(Rin[i]) > eps) return false;
			return true;
		}
		public static double Clamp(double x, double lo, double hi){ return x < lo ? lo : (x > hi ? hi : x); }
		// The critical-damping c for the plant as it stands, and zeta expressed
		// against it.
		public static double Crit(double zeta, double k, double I){
			return (k <= 0 || I <= 0) ? 0 : zeta*2*Math.Sqrt(k*I);
		}
		public static double Ratio(double c, double k, double I){
			return (k <= 0 || I <= 0) ? 0 : c/(2*Math.Sqrt(k*I));
		}
	}
}
