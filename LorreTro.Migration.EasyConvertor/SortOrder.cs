/*
 * Holds a sort column and direction with value equality, so two orders match exactly when both
 * fields match.
 */
namespace LorreTro.Migration.EasyConvertor
{
    using System;
    using LorreTro.Migration.Diagnostic.ExceptionHandling;

    internal struct SortOrder : IEquatable<SortOrder>
    {
        public int ColumnIndex { get; set; }

        public bool Descending { get; set; }

        public bool Equals(SortOrder other)
        {
            return ColumnIndex == other.ColumnIndex && Descending == other.Descending;
        }

        public override bool Equals(object obj)
        {
            // A null argument goes to the value-type base comparison, which returns false for
            // null.
            if (obj == null) return base.Equals(obj);

            if (!(obj is SortOrder))
            {
                // Other types go to the exception policy; if that call returns, the result is not
                // equal.
                ExceptionPolicy.RaiseException(new InvalidCastException("The 'obj' argument is not a SortOrder"));
                return false;
            }

            return Equals((SortOrder)obj);
        }


        public override int GetHashCode()
        {
            // Descending flips only the lowest bit, so column 4 descending hashes to 4 ^ 1 = 5.
            return ColumnIndex ^ (Descending ? 1 : 0);
        }


        public static bool operator ==(SortOrder order1, SortOrder order2)
        {
            return order1.Equals(order2);
        }

        public static bool operator !=(SortOrder order1, SortOrder order2)
        {
            return !order1.Equals(order2);
        }
    }
}
