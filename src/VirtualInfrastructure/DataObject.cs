using System;

namespace VirtualInfrastructure
{
   /// <summary>
   /// Double dispatch over the kinds of values the bindings hold.
   /// </summary>
   public interface IVmodlVisitor
   {
      void Accept(ArrayObject value);
      void Accept(DataObject value);
      void Accept(FaultObject value);
      void Accept(ManagedObject value);
      void Accept(MethodName value);
      void Accept(PropertyPath value);
   }

   public interface IVmodlVisitable
   {
      void Visit(IVmodlVisitor visitor);
   }

   /// <summary>
   /// A data object that other objects can refer to by its key.
   /// </summary>
   public interface Identifiable
   {
      string Key { get; }
   }

   /// <summary>
   /// Base of the data objects of the bindings: a value whose wire fields are its properties
   /// marked FilteredAs (see TypeInfo).
   /// </summary>
   public class DataObject : IVmodlVisitable
   {
      public static DataObject New(Type type)
      {
         return (DataObject)TypeInfo.NewObject(type);
      }

      /// <summary>
      /// A deep copy: nested data objects, faults and arrays are copied too.
      /// </summary>
      public DataObject ValueClone()
      {
         return (DataObject)VIObject.CloneFields(this);
      }

      /// <summary>
      /// Same type and equivalent field values.
      /// </summary>
      public bool IsEquivalent(object other)
      {
         return VIObject.AreEquivalent(this, other);
      }

      public void Visit(IVmodlVisitor visitor)
      {
         visitor.Accept(this);
      }
   }

   /// <summary>
   /// Base of the faults of the bindings: an exception whose message can be set once the
   /// localized text is known.
   /// </summary>
   public class FaultObject : Exception, IVmodlVisitable
   {
      private string mMessage;

      public FaultObject()
      {
      }

      public FaultObject(string message) : base(message)
      {
         mMessage = message;
      }

      public override string Message
      {
         get { return mMessage ?? base.Message; }
      }

      public void SetMessage(string message)
      {
         mMessage = message;
      }

      public void Visit(IVmodlVisitor visitor)
      {
         visitor.Accept(this);
      }
   }

   public class MethodFault : FaultObject
   {
      public MethodFault() {}
      public MethodFault(string message) : base(message) {}
   }

   public class RuntimeFault : MethodFault
   {
      public RuntimeFault() {}
      public RuntimeFault(string message) : base(message) {}
   }

   /// <summary>
   /// A fault as the server sends it: the fault and its message in the session's locale.
   /// </summary>
   public class LocalizedMethodFault : DataObject
   {
      [FilteredAs("fault")]
      public FaultObject Fault { get; set; }

      [FilteredAs("localizedMessage"), Optional]
      public string LocalizedMessage { get; set; }

      /// <summary>
      /// The fault, carrying the localized message when there is one.
      /// </summary>
      public FaultObject LocalizedFault
      {
         get
         {
            if (Fault != null && !string.IsNullOrEmpty(LocalizedMessage)) {
               Fault.SetMessage(LocalizedMessage);
            }
            return Fault;
         }
      }
   }

   /// <summary>
   /// Binary content (base64 on the wire).
   /// </summary>
   public class Binary
   {
      private readonly byte[] mBytes;

      public Binary(byte[] bytes)
      {
         mBytes = bytes ?? new byte[0];
      }

      public static explicit operator byte[](Binary b)
      {
         return b == null ? null : b.mBytes;
      }

      public static explicit operator Binary(byte[] bytes)
      {
         return bytes == null ? null : new Binary(bytes);
      }
   }
}
