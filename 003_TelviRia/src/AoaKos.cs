/*
 * Converts between kOS values and the solver's types: In builds an AoaIn from a script lexicon and
 * Out turns an AoaRes back into one. Each input key is looked up with Get and checked by a typed
 * reader, so a missing key, a wrong kOS type or a non-finite number throws at once, naming the
 * key. The constants under "c" are pulled by AoaC.From through a callback that picks the reader
 * from the requested type.
 */
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using kOS.Suffixed;

namespace TelviRia {
	// Conversion between kOS lexicons and the solver's input and result.
	public static class AoaKos {
		static Structure Get(Lexicon l, string k){
			var key = new StringValue(k);
			// Throws instead of returning null, so every required key must be present.
			if(!l.ContainsKey(key)) throw new KeyNotFoundException("key " + k + " missing");
			return l[key];
		}

		static double Dbl(Structure s, string k){
			var v = s as ScalarValue;
			if((object)v == null) throw new InvalidCastException(k + " is not a number");
			double d = v.GetDoubleValue();
			if(double.IsNaN(d) || double.IsInfinity(d)) throw new ArithmeticException(k + " is not finite");
			return d;
		}

		static bool Bool(Structure s, string k){
			var v = s as BooleanValue;
			if((object)v == null) throw new InvalidCastException(k + " is not a boolean");
			return v.Value;
		}

		static Vec3 Vec(Structure s, string k){
			var v = s as Vector;
			if((object)v == null) throw new InvalidCastException(k + " is not a vector");
			return new Vec3(v.X, v.Y, v.Z);
		}

		static double[] Arr(Structure s, string k){
			var list = s as ListValue;
			if((object)list == null) throw new InvalidCastException(k + " is not a list");
			var arr = new double[list.Count];
			int i = 0;
			foreach(Structure item in list){
				// The element name carries its index, so an error reads like "name[2] is not
				// finite".
				arr[i] = Dbl(item, k + "[" + i + "]");
				i++;
			}
			return arr;
		}

		/// <summary>
		/// Only double, bool, Vec3 and double[] can be requested; any other type throws.
		/// </summary>
		static object Conv(Structure s, string k, Type t){
			if(t == typeof(double)) return Dbl(s, k);
			if(t == typeof(bool)) return Bool(s, k);
			if(t == typeof(Vec3)) return Vec(s, k);
			if(t == typeof(double[])) return Arr(s, k);
			throw new InvalidCastException(k + ": no conversion to " + t.Name);
		}

		public static AoaIn In(Lexicon l){
			var cs = Get(l, "c") as Lexicon;
			if((object)cs == null) throw new InvalidCastException("c is not a lexicon");
			return new AoaIn {
				c = AoaC.From((k, t) => Conv(Get(cs, k), k, t)),
				rv = Vec(Get(l, "rv"), "rv"),
				vv = Vec(Get(l, "vv"), "vv"),
				tGeo = Dbl(Get(l, "tGeo"), "tGeo"),
				slat = Dbl(Get(l, "slat"), "slat"),
				slng = Dbl(Get(l, "slng"), "slng"),
				dvMax = Dbl(Get(l, "dvMax"), "dvMax"),
				radial = Bool(Get(l, "radial"), "radial"),
				spent = Dbl(Get(l, "spent"), "spent"),
				threads = (int)Math.Round(Dbl(Get(l, "threads"), "threads"))
			};
		}

		static Structure Num(double d){ return ScalarValue.Create(d); }

		public static Lexicon Out(AoaRes r){
			var o = new Lexicon();
			o[new StringValue("found")] = new BooleanValue(r.x != null);
			if(r.x != null){
				var x = new Lexicon();
				// Values are either bool or unboxed as double. A non-finite double throws here,
				// and AoaHandle.Result turns that into ERROR.
				foreach(KeyValuePair<string, object> kv in r.x.Pairs()){
					Structure v;
					if(kv.Value is bool) v = new BooleanValue((bool)kv.Value);
					else {
						double d = (double)kv.Value;
						if(double.IsNaN(d) || double.IsInfinity(d)) throw new ArithmeticException("x." + kv.Key + " is not finite");
						v = Num(d);
					}
					x[new StringValue(kv.Key)] = v;
				}
				o[new StringValue("x")] = x;
			}
			// These six fields are written whether or not a solution was found.
			o[new StringValue("xtOnly")] = Num(r.xtOnly);
			o[new StringValue("whyk")] = Num(r.whyk);
			o[new StringValue("tHi")] = Num(r.tHi);
			o[new StringValue("gam0")] = Num(r.gam0);
			o[new StringValue("evals")] = Num(r.evals);
			o[new StringValue("evalsR")] = Num(r.evalsR);
			return o;
		}
	}
}
