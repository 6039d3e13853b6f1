/*
 * Records one method invocation as a serializable snapshot of its method name, target, arguments
 * and stack trace. Create rejects a null invocation before copying these four values.
 */
using System;
using VmomiSupport;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure
{
   [Serializable]
   internal class MethodInvocationInfoImpl : MethodInvocationInfo
   {
      #region Methods

      public static MethodInvocationInfo Create(MethodInvocation mi)
      {
         if(mi == null)
            throw new ArgumentNullException("mi");

         return new MethodInvocationInfoImpl(mi);
      }

      #endregion

      #region This

      /// <summary>
      /// Leaves every field at its default; used only by derived or serialization code.
      /// </summary>
      protected MethodInvocationInfoImpl() {}

      public MethodInvocationInfoImpl(MethodInvocation mi)
      {
         _methodName = mi.MethodName;
         _target     = mi.Target;
         // Only the array reference is stored, so changes to the caller's array elements show
         // through Args.
         _args       = mi.Args;
         _stackTrace = mi.StackTrace;
      }

      #endregion

      #region ReadonlyInvocationInfo Members

      public System.Diagnostics.StackTrace StackTrace 
      {
         get { return _stackTrace; }
      }

      public MethodName MethodName
      {
         get { return _methodName; }
      }

      public ManagedObject Target
      {
         get { return _target; }
      }

      public object[] Args
      {
         get { return _args; }
      }

      #endregion

      #region Private Members

      readonly MethodName _methodName;
      readonly ManagedObject _target;
      readonly object[] _args;
      /// <summary>
      /// Excluded from serialization, so StackTrace is null on a deserialized copy.
      /// </summary>
      [NonSerialized]
      readonly System.Diagnostics.StackTrace _stackTrace;
      #endregion
   }
}
