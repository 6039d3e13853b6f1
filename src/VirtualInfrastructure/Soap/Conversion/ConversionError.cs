/*
 * Describes a conversion error as a pair of error type and id, plus a description and an assert
 * flag. Equality and hashing also cover the description, but not the flag.
 */
using System;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Soap.Conversion
{
   [Serializable]
   class ConversionError : Pair<ConversionErrorType, string>, IEquatable<ConversionError>
   {
      public string Description;
      /// <summary>
      /// Defaults to true, and only the three-argument constructor changes it.
      /// </summary>
      public readonly bool CausesAssert = true;

      public ConversionError(ConversionErrorType type, string id)
         : base(type, id)
      {
      }

      public ConversionError(ConversionErrorType type, string id, bool causesAssert)
         : base(type, id)
      {
         CausesAssert = causesAssert;
      }

      public override bool Equals(object obj)
      {
         return Equals(obj as ConversionError);
      }

      /// <summary>
      /// Combines the pair's hash with the description's. A null description leaves the pair's hash
      /// as is, which matches Equals treating two null descriptions as equal.
      /// </summary>
      public override int GetHashCode()
      {
         int r = base.GetHashCode();
         if (Description == null)
            return r;
         return r ^ Description.GetHashCode();
      }

      #region IEquatable<ConversionError> Members

      public bool Equals(ConversionError other)
      {
         // fail on null
         if ((object)other == null)
            return false;

         bool baseIsEqual = base.Equals((Pair<ConversionErrorType, string>)other);
         if (baseIsEqual)
         {
            baseIsEqual = string.Equals(Description, other.Description);
         }
         return baseIsEqual;
      }

      #endregion
   }
}
