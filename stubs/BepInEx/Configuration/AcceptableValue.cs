// Stand-in for the mod loader: limits on the values a config entry accepts.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    /// <summary>A limit on the values of one setting type.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        /// <summary>The nearest acceptable value to the given one.</summary>
        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        /// <summary>The comment line written above the entry in the config file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>An inclusive range [MinValue, MaxValue].</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be larger than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (MinValue.CompareTo(v) > 0) return MinValue;
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }

        public override bool IsValid(object value)
        {
            var v = (T)value;
            return MinValue.CompareTo(v) <= 0 && MaxValue.CompareTo(v) >= 0;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
            + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }
}
