using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using VirtualInfrastructure.Exceptions;
using VirtualInfrastructure.Utils;
using Vmomi;
using Vmomi.Core;

namespace VirtualInfrastructure.Soap.Conversion
{
   /// <summary>
   /// Reads SOAP response XML back into binding objects; the mirror of ToSoapConvertor. Problems in
   /// the XML do not throw: they are logged as conversion errors and reported through the
   /// errorsOccurred flag while the rest of the value is still read. Benign ones (fields, types or
   /// enum values the bindings do not know, as a newer server sends) are only logged.
   /// </summary>
   internal class ToVmodlConvertor
   {
      private readonly ConvertContext _context;
      private readonly LinkResolver _links = new LinkResolver();
      private readonly List<ConversionError> _errors = new List<ConversionError>();

      private ToVmodlConvertor(ConvertContext context)
      {
         _context = context;
      }

      /// <summary>
      /// Converts the value that starts at node into an object of the given type (its xsi:type may
      /// name a subtype). An array not wrapped in an ArrayOf element is read from node and the
      /// siblings of the same name that follow it. nextNode is the first element after what was
      /// read. A null node gives null.
      /// </summary>
      public static object Convert(ConvertContext context, XmlNode node, Type type,
                                   out bool errorsOccurred, out XmlNode nextNode)
      {
         ToVmodlConvertor convertor = new ToVmodlConvertor(context);
         object result = convertor.Read(ToElement(node), type, out nextNode);
         if (convertor._links.PendingCount > 0)
         {
            convertor.AddError(new ConversionError(ConversionErrorType.LinkableError,
               convertor._links.PendingCount + " unresolved link(s)"), null);
         }
         errorsOccurred = convertor._errors.Exists(e => e.CausesAssert);
         return result;
      }

      /// <summary>
      /// Turns an exception met while sending a call or reading its answer into the error the
      /// caller sees: server faults and the library's own errors stay as they are, web and socket
      /// failures become connection errors, anything else an internal error.
      /// </summary>
      public static Exception ConvertError(ConvertContext context, MethodInvocation mi, Exception error)
      {
         if (error == null || error is FaultObject || error is VIException)
            return error;

         WebException we = error as WebException;
         if (we != null)
            return ConnectionError.ToConnectionError(we, mi);

         if (error is IOException || error is SocketException || error is ObjectDisposedException)
         {
            ConnectionError ce = new ConnectionError(error);
            ce.SetInvocation(mi);
            return ce;
         }

         return new InternalError(error);
      }

      /// <summary>
      /// The type named by the node's xsi:type attribute without its namespace prefix, or null.
      /// </summary>
      public static string GetNodeSoapTypeName(XmlNode node)
      {
         if (node == null || node.Attributes == null)
            return null;
         XmlAttribute attr = node.Attributes[XmlConstants.Attributes.XsiType, XmlConstants.Ns.XsiUrl];
         if (attr == null || string.IsNullOrEmpty(attr.Value))
            return null;
         string name = attr.Value;
         int colon = name.IndexOf(':');
         return colon >= 0 ? name.Substring(colon + 1) : name;
      }

      /// <summary>
      /// Gives the fault carried by a LocalizedMethodFault the message that came with it; with no
      /// message, the fault's wire type name stands in.
      /// </summary>
      public static void ResolveCoreErrorMessage(ConvertContext context, LocalizedMethodFault lmf)
      {
         if (lmf == null || lmf.Fault == null)
            return;
         if (string.IsNullOrEmpty(lmf.LocalizedMessage))
         {
            lmf.LocalizedMessage = context.NameMap.TryToSoapTypeName(lmf.Fault.GetType())
                                   ?? lmf.Fault.GetType().Name;
         }
         lmf.Fault.SetMessage(lmf.LocalizedMessage);
      }

      #region Reading

      private object Read(XmlElement node, Type expected, out XmlNode next)
      {
         next = null;
         if (node == null)
            return null;
         next = NextElement(node);

         if (expected != null && ReflectionOps.IsNullable(expected))
            expected = Nullable.GetUnderlyingType(expected);

         // An ArrayOfX element wraps its items; an array without one is this node and the siblings
         // of the same name that follow it, each item with its own xsi:type.
         string soapType = GetNodeSoapTypeName(node);
         bool wrapped = soapType != null && soapType.StartsWith(SoapNameMap.XML_ARRAY_OF, StringComparison.Ordinal);
         if (!wrapped && expected != null && typeof(ArrayObject).IsAssignableFrom(expected))
         {
            XmlElement end;
            object run = ReadArray(expected, node, node, out end);
            next = end;
            return run;
         }

         Type type = ResolveType(node, soapType, expected);
         if (type == null || IsNil(node))
            return null;

         if (typeof(ArrayObject).IsAssignableFrom(type))
         {
            XmlElement end;
            return ReadArray(type, FirstElement(node.FirstChild), null, out end);
         }

         object value = ReadSingle(node, type);
         LocalizedMethodFault lmf = value as LocalizedMethodFault;
         if (lmf != null && expected != null && !expected.IsInstanceOfType(lmf))
            return lmf.Fault;
         return value;
      }

      /// <summary>
      /// The type to read: the xsi:type where it names a known type that fits the expected one,
      /// else the expected type.
      /// </summary>
      private Type ResolveType(XmlElement node, string soapType, Type expected)
      {
         if (soapType == null)
         {
            if (expected == null)
               AddError(new ConversionError(ConversionErrorType.UnknownType, node.LocalName), null);
            return expected;
         }

         Type type = soapType == ManagedObjectReference.NAME
            ? typeof(ManagedObject)
            : _context.NameMap.TryToVmodlType(soapType);
         if (type == null)
         {
            AddError(new ConversionError(ConversionErrorType.UnknownType, soapType, false), null);
            return expected == typeof(object) ? null : expected;
         }
         if (expected == null || expected.IsAssignableFrom(type))
            return type;
         // A fault in a field is written as a LocalizedMethodFault around it (ToSoapFault).
         if (type == typeof(LocalizedMethodFault) && typeof(FaultObject).IsAssignableFrom(expected))
            return type;
         AddError(new ConversionError(ConversionErrorType.TypeAssignment,
            soapType + " -> " + expected.FullName), null);
         return expected;
      }

      /// <summary>
      /// Reads items from first on: all following siblings, or with sameNameAs only the run of
      /// siblings with that name. end is the first element not read.
      /// </summary>
      private object ReadArray(Type arrayType, XmlElement first, XmlElement sameNameAs, out XmlElement end)
      {
         Type elemType = ArrayObject.GetElementType(arrayType);
         ArrayObject array = (ArrayObject)TypeInfo.NewArrayObject(arrayType, 0);
         XmlElement item = first;
         while (item != null && (sameNameAs == null || SameName(item, sameNameAs)))
         {
            XmlNode after;
            object value = IsNil(item) ? null : Read(item, elemType, out after);
            try
            {
               array.List.Add(value);
            }
            catch (Exception e)
            {
               AddError(new ConversionError(ConversionErrorType.Assignment, arrayType.FullName), e);
            }
            item = NextElement(item);
         }
         end = item;
         return array;
      }

      private object ReadSingle(XmlElement node, Type type)
      {
         if (typeof(ManagedObject).IsAssignableFrom(type))
            return ReadManagedObject(node);

         if (type == typeof(LocalizedMethodFault))
         {
            LocalizedMethodFault lmf = (LocalizedMethodFault)ReadDataObject(node, type);
            ResolveCoreErrorMessage(_context, lmf);
            return lmf;
         }

         if (typeof(DataObject).IsAssignableFrom(type) || typeof(FaultObject).IsAssignableFrom(type))
            return ReadDataObject(node, type);

         string text = node.InnerText;
         try
         {
            if (type == typeof(string) || type == typeof(object))
               return text;
            if (type.IsEnum)
            {
               object value = TypeTransform.CsEnumValue(type, text);
               if (value == null)
                  AddError(new ConversionError(ConversionErrorType.Assignment, type.FullName + "." + text, false), null);
               return value;
            }
            if (type == typeof(int))
               return XmlConvert.ToInt32(text);
            if (type == typeof(long))
               return XmlConvert.ToInt64(text);
            if (type == typeof(bool))
               return XmlConvert.ToBoolean(text);
            if (type == typeof(short))
               return XmlConvert.ToInt16(text);
            if (type == typeof(sbyte))
               return XmlConvert.ToSByte(text);
            if (type == typeof(float))
               return XmlConvert.ToSingle(text);
            if (type == typeof(double))
               return XmlConvert.ToDouble(text);
            if (type == typeof(DateTime))
               return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Local);
            if (type == typeof(Uri))
               return new Uri(text, UriKind.RelativeOrAbsolute);
            if (type == typeof(Binary))
               return new Binary(System.Convert.FromBase64String(text));
            if (type == typeof(Type))
            {
               Type named = _context.NameMap.TryToVmodlType(text);
               if (named == null)
                  AddError(new ConversionError(ConversionErrorType.UnknownType, text, false), null);
               return named;
            }
            if (type == typeof(MethodName))
               return _context.MethodMap.ToMethodName(text) ?? MethodName.CreateUnknown(text);
            if (type == typeof(PropertyPath))
               return new PropertyPath(null, text);
         }
         catch (Exception e)
         {
            AddError(new ConversionError(ConversionErrorType.Assignment, type.FullName + ": " + text), e);
            return null;
         }
         AddError(new ConversionError(ConversionErrorType.UnknownType, type.FullName), null);
         return null;
      }

      private ManagedObject ReadManagedObject(XmlElement node)
      {
         string soapType = node.GetAttribute("type");
         Type type = _context.NameMap.TryToVmodlType(soapType);
         if (type == null || !typeof(ManagedObject).IsAssignableFrom(type))
         {
            AddError(new ConversionError(ConversionErrorType.UnknownType, soapType, false), null);
            return null;
         }
         string serverGuid = node.GetAttribute("serverGuid");
         ManagedObject mo = _context.MOs[string.IsNullOrEmpty(serverGuid) ? null : serverGuid,
                                         type, node.InnerText.Trim()];
         if (mo == null)
            AddError(new ConversionError(ConversionErrorType.Assignment, soapType + ":" + node.InnerText), null);
         return mo;
      }

      /// <summary>
      /// Reads each child element into the field of the same wire name. Link fields hold the keys
      /// of linkable objects and are filled through the link resolver once those are read.
      /// </summary>
      private object ReadDataObject(XmlElement node, Type type)
      {
         object obj;
         try
         {
            obj = TypeInfo.NewObject(type);
         }
         catch (Exception e)
         {
            AddError(new ConversionError(ConversionErrorType.UnknownType, type.FullName), e);
            return null;
         }

         XmlElement child = FirstElement(node.FirstChild);
         while (child != null)
         {
            TypeInfo.PropertyInfoEx field = TypeInfo.GetFieldByWsdlName(type, child.LocalName);
            if (field == null)
            {
               AddError(new ConversionError(ConversionErrorType.UnknownField,
                  type.FullName + "." + child.LocalName, false), null);
               child = NextElement(child);
               continue;
            }

            XmlNode next;
            if (field.LinkCategory == TypeInfo.LinkType.Link)
            {
               next = ReadLink(obj, field, child);
            }
            else
            {
               object value = Read(child, field.FieldType, out next);
               try
               {
                  field.SetValue(obj, value);
                  if (field.LinkCategory == TypeInfo.LinkType.Linkable)
                     AddLinkables(value);
               }
               catch (ConversionException ce)
               {
                  AddError(ce.Error, ce);
               }
               catch (Exception e)
               {
                  AddError(new ConversionError(ConversionErrorType.Assignment,
                     type.FullName + "." + field.Name), e);
               }
            }
            child = next as XmlElement;
         }
         AdaptAnyValues(obj);
         return obj;
      }

      /// <summary>
      /// Property values read through the anyType fields of property collector results carry only
      /// their wire type; they are turned into the type the property is declared with (type and
      /// method names from strings, typed arrays from generic ones).
      /// </summary>
      private void AdaptAnyValues(object obj)
      {
         PropertyCollector.ObjectUpdate update = obj as PropertyCollector.ObjectUpdate;
         if (update != null && update.Obj != null && update.ChangeSet != null)
         {
            foreach (PropertyCollector.Change change in update.ChangeSet)
            {
               if (change != null && change.Name != null)
                  change.Val = ToDeclaredType(update.Obj.GetType(), change.Name.Value, change.Val);
            }
            return;
         }
         PropertyCollector.ObjectContent content = obj as PropertyCollector.ObjectContent;
         if (content != null && content.Obj != null && content.PropSet != null)
         {
            foreach (DynamicProperty property in content.PropSet)
            {
               if (property != null && property.Name != null)
                  property.Val = ToDeclaredType(content.Obj.GetType(), property.Name.Value, property.Val);
            }
         }
      }

      private object ToDeclaredType(Type provider, string path, object value)
      {
         if (value == null)
            return null;
         try
         {
            Type declared = new PropertyPath(provider, path).PropertyType;
            if (declared == null || declared.IsInstanceOfType(value))
               return value;
            ArrayObject array = value as ArrayObject;
            if (array != null && typeof(ArrayObject).IsAssignableFrom(declared))
            {
               Type elemType = ArrayObject.GetElementType(declared);
               ArrayObject result = (ArrayObject)TypeInfo.NewArrayObject(declared, array.Count);
               foreach (object item in array)
                  result.List.Add(ToDeclaredItem(elemType, item));
               return result;
            }
            return ToDeclaredItem(declared, value);
         }
         catch (Exception e)
         {
            AddError(new ConversionError(ConversionErrorType.Assignment, provider.FullName + "." + path), e);
            return value;
         }
      }

      private object ToDeclaredItem(Type type, object value)
      {
         string text = value as string;
         if (text == null)
            return value;
         if (type == typeof(Type))
            return _context.NameMap.TryToVmodlType(text);
         if (type == typeof(MethodName))
            return _context.MethodMap.ToMethodName(text) ?? MethodName.CreateUnknown(text);
         return value;
      }

      private XmlNode ReadLink(object obj, TypeInfo.PropertyInfoEx field, XmlElement child)
      {
         DataObject dataObject = obj as DataObject;
         if (!field.IsArray)
         {
            if (dataObject == null)
               AddError(new ConversionError(ConversionErrorType.LinkableError, field.Name), null);
            else
               _links.ResolveLink(child.InnerText, dataObject, field.SetValue);
            return NextElement(child);
         }

         ArrayObject array = (ArrayObject)TypeInfo.NewArrayObject(field.FieldType, 0);
         XmlElement item = child;
         while (item != null && SameName(item, child))
         {
            array.List.Add(null);
            if (!IsNil(item))
               _links.ResolveLink(item.InnerText, array, array.Count - 1);
            item = NextElement(item);
         }
         field.SetValue(obj, array);
         return item;
      }

      private void AddLinkables(object value)
      {
         DataObject dataObject = value as DataObject;
         if (dataObject != null)
         {
            _links.AddLinkable(dataObject);
            return;
         }
         ArrayObject array = value as ArrayObject;
         if (array == null)
            return;
         foreach (object item in array)
         {
            dataObject = item as DataObject;
            if (dataObject != null)
               _links.AddLinkable(dataObject);
         }
      }

      private void AddError(ConversionError error, Exception e)
      {
         _errors.Add(error);
         string text = string.Format("Soap conversion error {0}: {1}", error.First, error.Second);
         if (error.Description != null)
            text += " (" + error.Description + ")";
         if (e != null)
            _context.Log.Trace(text, e);
         else
            _context.Log.Trace(text, error.CausesAssert ? Log.TraceType.Warning : Log.TraceType.BenignOddity);
      }

      #endregion

      #region XML helpers

      private static bool IsNil(XmlElement node)
      {
         string nil = node.GetAttribute("nil", XmlConstants.Ns.XsiUrl);
         return nil == "true" || nil == "1";
      }

      private static bool SameName(XmlElement a, XmlElement b)
      {
         return a.LocalName == b.LocalName && a.NamespaceURI == b.NamespaceURI;
      }

      private static XmlElement ToElement(XmlNode node)
      {
         return node as XmlElement ?? FirstElement(node);
      }

      private static XmlElement FirstElement(XmlNode node)
      {
         while (node != null && !(node is XmlElement))
            node = node.NextSibling;
         return (XmlElement)node;
      }

      private static XmlElement NextElement(XmlNode node)
      {
         return node == null ? null : FirstElement(node.NextSibling);
      }

      #endregion
   }
}
