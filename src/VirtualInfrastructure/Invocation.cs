using System;

namespace VirtualInfrastructure
{
   /// <summary>
   /// One call made through the transport, method call or property read. Implemented by
   /// InvocationImpl.
   /// </summary>
   public interface Invocation
   {
      System.Diagnostics.StackTrace StackTrace { get; }
      ManagedObject Target { get; }
      bool ReturnNotificationEnabled { get; set; }
      String ActionName { get; }
      Type ReturnType { get; }
      object[] Args { get; }
      object ReturnValue { get; }
      Exception Error { get; }
      bool IsCompleted { get; }
      void Cancel();
   }

   public interface MethodInvocation : Invocation
   {
      MethodName MethodName { get; }
      event MethodInvocationReturnHandler Completed;
   }

   public interface PropertyInvocation : Invocation
   {
      PropertyPath PropertyPath { get; }
      event PropertyInvocationReturnHandler Completed;
   }

   /// <summary>
   /// What is kept of a method invocation after it ended (read off MethodInvocationInfoImpl).
   /// </summary>
   public interface MethodInvocationInfo
   {
      System.Diagnostics.StackTrace StackTrace { get; }
      MethodName MethodName { get; }
      ManagedObject Target { get; }
      object[] Args { get; }
   }

   /// <summary>
   /// Whether a request waits for its answer or returns at once and calls back.
   /// </summary>
   public enum InvocationType { Sync, Async }

   public delegate void MethodInvocationReturnHandler(MethodInvocation mi);
   public delegate void PropertyInvocationReturnHandler(PropertyInvocation pi);
   public delegate void FilterCreationHandler(CreateFilterArgs args);
   public delegate void UpdatesHandler(Vmomi.Core.PropertyCollector.FilterUpdateArray updates);
   public delegate void ErrorHandler(Exception error);
   public delegate void NotifyChange(object sender);
   public delegate void PropertyChangeListener<TNode, TValue>(TNode node, TValue value);
   public delegate void ReflectorFieldSetter(object obj, object value);
}
