// Stand-in for kOS's suffix classes (kOS.Safe.Encapsulation.Suffixes): each converts the script's
// arguments to the delegate's parameter types and calls it, as kOS does.
using System;
using System.Collections.Generic;
using kOS.Safe.Exceptions;

namespace kOS.Safe.Encapsulation
{
    // the code spells it kOS.Safe.Encapsulation.ISuffix (FamJob.cs); the others import both namespaces
    public interface ISuffix
    {
        string Description { get; }
        /// <summary>Calls the suffix with the script's arguments; the result is a Structure or null.</summary>
        Structure Invoke(IList<Structure> args);
        /// <summary>What a get of the suffix gives: the suffix called with no arguments.</summary>
        Structure Value { get; }
    }
}

namespace kOS.Safe.Encapsulation.Suffixes
{
    public interface ISetSuffix
    {
        void Set(Structure value);
    }

    public delegate T SuffixGetDlg<T>();
    public delegate void OneArgsDlg<A>(A a);
    public delegate R OneArgsDlg<R, A>(A a);
    public delegate R TwoArgsDlg<R, A, B>(A a, B b);
    public delegate void TwoArgsVoidDlg<A, B>(A a, B b);
    public delegate R ThreeArgsDlg<R, A, B, C>(A a, B b, C c);
    public delegate R VarArgsDlg<R, A>(params A[] args);
    public delegate void NoArgsVoidDlg();

    public abstract class SuffixBase : ISuffix
    {
        public string Description { get; private set; }
        protected SuffixBase(string description) { Description = description ?? ""; }
        public abstract Structure Invoke(IList<Structure> args);
        public Structure Value { get { return Invoke(new List<Structure>()); } }

        protected static void Count(IList<Structure> args, int n)
        {
            int got = args == null ? 0 : args.Count;
            if (got != n) throw new KOSArgumentMismatchException(n, got);
        }

        /// <summary>kOS's argument conversion: the value as is when it fits, else a scalar, boolean or string made of it.</summary>
        public static T Arg<T>(Structure s)
        {
            if (s is T) return (T)(object)s;
            Type t = typeof(T);
            if (s == null && !t.IsValueType) return default(T);
            if (t == typeof(StringValue)) return (T)(object)new StringValue(s.ToString());
            if (t == typeof(BooleanValue) && s is ScalarValue) return (T)(object)new BooleanValue(((ScalarValue)s).GetDoubleValue() != 0);
            if (t == typeof(ScalarValue) && s is BooleanValue) return (T)(object)ScalarValue.Create(((BooleanValue)s).Value ? 1 : 0);
            if (t == typeof(ScalarValue) && s is StringValue)
            {
                double d;
                if (double.TryParse(s.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d))
                    return (T)(object)ScalarValue.Create(d);
            }
            if (t == typeof(double)) return (T)(object)SuffixBase.Arg<ScalarValue>(s).GetDoubleValue();
            if (t == typeof(int)) return (T)(object)SuffixBase.Arg<ScalarValue>(s).GetIntValue();
            if (t == typeof(bool)) return (T)(object)SuffixBase.Arg<BooleanValue>(s).Value;
            if (t == typeof(string)) return (T)(object)s.ToString();
            throw new KOSCastException(s, t);
        }

        protected static Structure Out(object r) { return r == null ? null : Structure.FromPrimitiveWithAssert(r); }
    }

    public class Suffix<T> : SuffixBase
    {
        readonly SuffixGetDlg<T> get;
        public Suffix(SuffixGetDlg<T> getter, string description = "") : base(description) { get = getter; }
        public override Structure Invoke(IList<Structure> args) { Count(args, 0); return Out(get()); }
    }

    public class SetSuffix<T> : Suffix<T>, ISetSuffix
    {
        readonly Action<T> set;
        public SetSuffix(SuffixGetDlg<T> getter, Action<T> setter, string description = "") : base(getter, description) { set = setter; }
        public void Set(Structure v) { set(Arg<T>(v)); }
    }

    public class NoArgsVoidSuffix : SuffixBase
    {
        readonly NoArgsVoidDlg del;
        public NoArgsVoidSuffix(NoArgsVoidDlg d, string description = "") : base(description) { del = d; }
        public override Structure Invoke(IList<Structure> args) { Count(args, 0); del(); return null; }
    }

    public class OneArgsSuffix<A> : SuffixBase
    {
        readonly OneArgsDlg<A> del;
        public OneArgsSuffix(OneArgsDlg<A> d, string description = "") : base(description) { del = d; }
        public override Structure Invoke(IList<Structure> args) { Count(args, 1); del(Arg<A>(args[0])); return null; }
    }

    public class OneArgsSuffix<R, A> : SuffixBase
    {
        readonly OneArgsDlg<R, A> del;
        public OneArgsSuffix(OneArgsDlg<R, A> d, string description = "") : base(description) { del = d; }
        public override Structure Invoke(IList<Structure> args) { Count(args, 1); return Out(del(Arg<A>(args[0]))); }
    }

    public class TwoArgsSuffix<A, B> : SuffixBase
    {
        readonly TwoArgsVoidDlg<A, B> del;
        public TwoArgsSuffix(TwoArgsVoidDlg<A, B> d, string description = "") : base(description) { del = d; }
        public override Structure Invoke(IList<Structure> args) { Count(args, 2); del(Arg<A>(args[0]), Arg<B>(args[1])); return null; }
    }

    public class TwoArgsSuffix<R, A, B> : SuffixBase
    {
        readonly TwoArgsDlg<R, A, B> del;
        public TwoArgsSuffix(TwoArgsDlg<R, A, B> d, string description = "") : base(description) { del = d; }
        public override Structure Invoke(IList<Structure> args) { Count(args, 2); return Out(del(Arg<A>(args[0]), Arg<B>(args[1]))); }
    }

    public class ThreeArgsSuffix<R, A, B, C> : SuffixBase
    {
        readonly ThreeArgsDlg<R, A, B, C> del;
        public ThreeArgsSuffix(ThreeArgsDlg<R, A, B, C> d, string description = "") : base(description) { del = d; }
        public override Structure Invoke(IList<Structure> args)
        {
            Count(args, 3);
            return Out(del(Arg<A>(args[0]), Arg<B>(args[1]), Arg<C>(args[2])));
        }
    }

    public class VarArgsSuffix<R, A> : SuffixBase where A : Structure
    {
        readonly VarArgsDlg<R, A> del;
        public VarArgsSuffix(VarArgsDlg<R, A> d, string description = "") : base(description) { del = d; }
        public override Structure Invoke(IList<Structure> args)
        {
            var a = new A[args == null ? 0 : args.Count];
            for (int i = 0; i < a.Length; i++) a[i] = Arg<A>(args[i]);
            return Out(del(a));
        }
    }
}

namespace kOS.Safe.Exceptions
{
    public class KOSException : Exception
    {
        public KOSException(string message) : base(message) { }
        public virtual string VerboseMessage { get { return Message; } }
    }

    public class KOSCastException : KOSException
    {
        public KOSCastException(object value, Type to)
            : base("Cannot use " + (value == null ? "null" : value is kOS.Safe.Encapsulation.Structure ? ((kOS.Safe.Encapsulation.Structure)value).KOSName : value.GetType().Name)
                  + " as " + to.Name) { }
    }

    public class KOSArgumentMismatchException : KOSException
    {
        public KOSArgumentMismatchException(int expected, int got)
            : base("Number of arguments passed in didn't match the number of parameters: expected " + expected + ", got " + got) { }
    }

    public class KOSSuffixUseException : KOSException
    {
        public KOSSuffixUseException(string op, string suffix, object on)
            : base("Suffix '" + suffix.ToUpperInvariant() + "' not found on object " + (on is kOS.Safe.Encapsulation.Structure ? ((kOS.Safe.Encapsulation.Structure)on).KOSName : "") + " (" + op + ")") { }
    }

    public class KOSUndefinedIdentifierException : KOSException
    {
        public KOSUndefinedIdentifierException(string name, string extra)
            : base("Undefined Variable Name '" + name + "'." + extra) { }
    }
}
