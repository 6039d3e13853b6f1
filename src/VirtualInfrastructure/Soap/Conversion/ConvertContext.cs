using System;
using VirtualInfrastructure.Utils;
using VirtualInfrastructure.VmodlSupport.Version;

namespace VirtualInfrastructure.Soap.Conversion
{
using Diagnostics=Utils.Diagnostics;
using Exceptions=VirtualInfrastructure.Exceptions;

/// <summary>
/// This type holds the state shared while converting the messages
/// of a single method invocation
/// </summary>
internal class ConvertContext {
   /// <summary>
   /// Holds the service's SOAP metadata and the transport for one call; mi may be null.
   /// </summary>
   public ConvertContext(TransportInternal transport, MethodInvocation mi) {
      _serviceInfo = transport.Service.ClientSpec.SoapServiceInfo as SoapServiceInfo;
      _transport = transport;
      MethodInvocation = mi;
   }

   public SoapNameMap NameMap {
      get { return _serviceInfo.NameMap; }
   }

   public SoapMethodMap MethodMap {
      get { return _serviceInfo.MethodMap; }
   }

   public ManagedObjectLookup MOs {
      get { return Transport.ManagedObjectMap; }
   }

   public TransportInternal Transport {
      get { return _transport; }
   }

   public string SoapNamespace {
      get { return _serviceInfo.SoapNamespace; }
   }

   public string SoapAction {
      get { return _serviceInfo.SoapAction; }
   }

   public VersionUtil VersionInfo {
      get { return _serviceInfo.VersionInfo; }
   }

   public Diagnostics VIDebug {
      get { return Transport.VIDebug; }
   }

   public Logger Log {
      get { return Transport.Log; }
   }

   /// <summary>
   /// Information about the method invocation, created on first use.
   /// Null if there is no method invocation.
   /// </summary>
   public MethodInvocationInfo InvocationInfo {
      get {
         if (MethodInvocation == null) {
            return null;
         }
         if (_methodInvocationInfo == null) {
            // Created on first use and reused for the rest of this conversion.
            _methodInvocationInfo = MethodInvocationInfoImpl.Create(MethodInvocation);
         }
         return _methodInvocationInfo;
      }
   }

   public readonly MethodInvocation MethodInvocation;
   private SoapServiceInfo _serviceInfo;
   private TransportInternal _transport;
   private MethodInvocationInfo _methodInvocationInfo;
}

/// <summary>
/// This type defines a context for converting linked objects
/// </summary>
internal class LinkResolver {
   /// <summary>
   /// Joins linkable data objects to the fields and array slots that refer to them by key,
   /// whichever side is read first.
   /// </summary>
   public LinkResolver() {
   }

   /// <summary>
   /// This type is used to store pending link operations from the
   /// convert from.  After the end of the current level is reached,
   /// any remaining operations are run.
   /// </summary>
   abstract private class PendingOperation {
      protected abstract void SetLinkValue(DataObject obj);
      /// <summary>
      /// Walks the linked chain from this node and writes the same object into every waiting
      /// destination.
      /// </summary>
      public void ResolveLinks(DataObject obj) {
         for (PendingOperation op = this;
              op != null;
              op = op.Next)
         {
            op.SetLinkValue(obj);
         }
      }
      public PendingOperation Next {
         get { return mNext; }
         set { mNext = value; }
      }
      private PendingOperation mNext;
   }

   private class PendingLink : PendingOperation {
      public PendingLink(DataObject destObject, ReflectorFieldSetter destField) {
         mDestObject = destObject;
         mSetter = destField;
      }
      protected override void SetLinkValue(DataObject obj) {
         mSetter(mDestObject, obj);
      }
      private object mDestObject;
      private ReflectorFieldSetter mSetter;
   }

   private class PendingArrayLink : PendingOperation {
      public PendingArrayLink(ArrayObject destArray, int index) {
         mIndex = index;
         mDestArray = destArray;
      }
      protected override void SetLinkValue(DataObject obj) {
         // Overwrites the slot at the index recorded when the link was put on hold.
         mDestArray.List[mIndex] = obj;
      }
      private ArrayObject mDestArray;
      private int mIndex;
   }

   // Missing dependencies
   private Map<string, DataObject> _doMap = new Map<string, DataObject>();
   private Map<string, PendingOperation> _pending = new Map<string, PendingOperation>();
   public int PendingCount {
      get { return _pending.Count; }
   }

   /// <summary>
   /// This method is used to track a fields that should be resolved
   /// by a key value.
   /// </summary>
   /// <param name="key">The key we are looking for</param>
   /// <param name="destObject">The dataobject to update</param>
   /// <param name="destField">The fieldsetter to write to</param>
   public void ResolveLink(string key, DataObject destObject, ReflectorFieldSetter destField) {
      // A null destination has nothing to fill in, so the link is dropped.
      if (destObject == null) {
         return;
      }
      ResolveLink(key, new PendingLink(destObject, destField));
   }

   /// <summary>
   /// This method is used to track an array index that should be resolved
   /// by a key value.
   /// </summary>
   /// <param name="key">The key we are looking for</param>
   /// <param name="destArray">The dataobject to update</param>
   /// <param name="index">The index of that value in the array</param>
   public void ResolveLink(string key, ArrayObject destArray, int index) {
      if (destArray == null) {
         return;
      }
      ResolveLink(key, new PendingArrayLink(destArray, index));
   }

   /// <summary>
   /// This method adds a new potential missing link.  If the
   /// missing link is found, any pended objects are resolved.  If there is
   /// an error in the reflection logic, exceptions that occur as a
   /// result of setting the field may be to to the caller.
   /// </summary>
   /// <param name="obj">The object the dependency may be assigned to</param>
   public void AddLinkable(DataObject obj) {
      // Objects that are not Identifiable, or whose Key is null, cannot be linked and are ignored.
      Identifiable objId = obj as Identifiable;
      if (objId == null) {
          return;
      }
      string key = objId.Key;
      if (key == null) {
         return;
      }
      try {
         // Add throws ArgumentException on a duplicate key, which is handled in the first catch
         // below.
         _doMap.Add(key, obj);
      } catch(System.ArgumentException e) {
         // ArgumentException means there has is already a linkable object
         // with the given key.  This indicates an error in the message, the
         // transport, or some part of the stack that is not acceptable.
         // While it may be possible to duplicate this during the connection
         // process, that error response should be handled elsewhere
         DataObject dup = _doMap[key];
         ConversionErrorType errType = ConversionErrorType.LinkableError;
         System.Exception ex = (System.Exception)e;
         string msg = null;
         bool fatal = true;
         string errorString = obj.GetType().FullName + ":" + key;
         if (dup != null) {
            // An equivalent duplicate is still thrown, but as a non-fatal error with no inner
            // exception; a differing one stays fatal.
            if (dup.IsEquivalent(obj)) {
               ex = null;
               msg = "The the two linkable DataObjects are equivalent";
               fatal = false;
            } else {
               msg = "The the two linkable DataObjects are different";
            }
         }
         throw new ConversionException(new ConversionError(errType, errorString, fatal), msg, ex);
      } catch (System.Exception e) {
         string errorString = obj.GetType().FullName + ":" + key;
         throw new ConversionException(new ConversionError(
            ConversionErrorType.LinkableError,
            errorString),
            null,
            e);
      }

      try {
         // The key must be registered before pending links run, so later ResolveLink calls resolve
         // at once instead of waiting.
         PendingOperation op = _pending[key];
         if (op == null) {
            return;
         }

         op.ResolveLinks(obj);
         // Removed after a successful resolve so PendingCount counts only keys still waiting for
         // their object.
         _pending.Remove(key);
      } catch (System.Exception e) {
         string errorString = obj.GetType().FullName + ":" + key;
         throw new ConversionException(new ConversionError(
            ConversionErrorType.LinkableError,
            errorString),
            null,
            e);
      }
   }

   /// <summary>
   /// This is a helper method called by public ResolveLink()
   /// </summary>
   /// <param name="key">The key of the missing object</param>
   /// <param name="op">The object describing who to update with the linkable</param>
   private void ResolveLink(string key, PendingOperation op) {
      // Assumes the Map indexer returns null for a missing key instead of throwing.
      DataObject obj = _doMap[key];
      if (obj != null) {
         op.ResolveLinks(obj);
         return;
      }

      // Insert op as the head of the _pending list for this dependency
      op.Next = _pending[key];
      // Ops for one key run newest first, since each new op is put at the head of the chain.
      _pending[key] = op;
   }
}

}
