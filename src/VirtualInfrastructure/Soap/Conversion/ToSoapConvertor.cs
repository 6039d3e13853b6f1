using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using VirtualInfrastructure.Soap.Conversion;
using System.ComponentModel;

namespace VirtualInfrastructure.Soap.Conversion {
 /// <summary>
 /// Converts a VMOMI managed object into soap objects. This is a utility class 
 /// for adding a VMOMI transports (which naturally deals with soap objects)
 /// </summary>
 class ToSoapConvertor {
      #region Construction ////////////////

      public static readonly object[] EMPTY_OBJECT_ARRAY = new object[0];
      
      //This class only exposes a static convert function...
      ToSoapConvertor() {}
      
      #endregion
      #region Public Members //////////////

       /// <summary>
      /// Converts VMOMI managed object and operation parameters into soap objects and writes them in using a xml writer
      /// </summary>
      public static void Convert(
         ConvertContext context, 
         XmlWriter writer, 
         VirtualInfrastructure.ManagedObject mo,
         object[] src,
         MethodInfo mi,
         string parentSoapNamespace)
      {
         // src is indexed in step with the method parameters, so src must not be longer than the
         // parameter list.
         ParameterInfo[] pi = mi.GetParameters();

         //Always write the _this parameter first...
         ToSoapVisitor.Args args = new ToSoapVisitor.Args("_this", mo, null, parentSoapNamespace);
         // The managed object always goes first as "_this", before the method arguments; a null mo
         // is skipped by ToSoap.
         ToSoapVisitor.ToSoap(context, writer, args);

         for(int i = 0; i < src.Length; ++i) {

            string name = pi[i].Name;
            // A single trailing underscore is removed from a parameter name, for example "type_"
            // becomes "type".
            if (name.EndsWith("_"))
            {
               name = name.Substring(0, name.Length - 1);
            }

            System.Type type = pi[i].ParameterType;
            object obj = src[i];
            args = new ToSoapVisitor.Args(name, obj, type, parentSoapNamespace);
            
            // Null arguments write nothing, so optional parameters are simply left out of the
            // request.
            ToSoapVisitor.ToSoap(context, writer, args);
         }
      }
      #endregion
   }

   /// <summary>
   /// Implements the visitor pattern for writing VMOMI objects into the soap format
   /// </summary>
   class ToSoapVisitor : IVmodlVisitor {
      #region Construction

      public static readonly object[] EMPTY_OBJECT_ARRAY = new object[0];

      /// <summary>
      /// Hide default constructor..
      /// </summary>
      ToSoapVisitor() {
      }

      /// <summary>
      /// Instances exist only for visiting child content; they carry the writer, context and the
      /// namespace their children inherit.
      /// </summary>
      ToSoapVisitor(XmlWriter writer, ConvertContext context, string parentSoapNamespace) {
         _context = context;
         _nameMap = _context.NameMap;
         _writer = writer;
         _parentSoapNamespace = parentSoapNamespace;
      }
      #endregion
      #region Public Members
      /// <summary>
      /// Arguments for writing one element. SoapNamespace overrides the inherited namespace;
      /// ExpectedType lets the type attribute be left out when the runtime type matches.
      /// </summary>
      public struct Args
      {
         public string SoapNamespace;
         public string Name;
         public object Object;
         public System.Type ExpectedType;
         public bool IsRoot;
         public string ParentSoapNamespace;

         public Args(string name, object obj)
            : this(name, obj, null, null)
         { }

         public Args(string name, object obj, System.Type expectedType, string parentSoapNamespace)
         {
            Name = name;
            Object = obj;
            ExpectedType = expectedType;
            SoapNamespace = null;
            IsRoot = false;
            ParentSoapNamespace = parentSoapNamespace;
         }
      }
      
      /// <summary>
      /// Converts a VMOMI managed object into a soap object and writes it into a soap xml writer
      /// </summary>
      public static void ToSoap(ConvertContext context, XmlWriter writer, Args args)
      {

         //We ignore null objects
         if (args.Object == null)
         {
            return;
         }

         if (context == null)
            throw new ArgumentNullException("context");
         if (writer == null)
            throw new ArgumentNullException("writer");

         // A root that is a collection gets no expected type, so it is written with a type
         // attribute instead of being spread out as repeated sibling elements.
         if (args.IsRoot == true && args.ExpectedType != null)
         {
            if (typeof(System.Collections.IEnumerable).IsAssignableFrom(args.ExpectedType))
            {
               args.ExpectedType = null;
            }
         }

         //lets if we need to write out a default namespace...
         SetNamespaceAttribute(writer, args.ParentSoapNamespace);

         ToSoapInternal(context, writer, args);
      }

      /// <summary>
      /// Implements the visitor pattern handler for VMOMI to soap conversion...
      /// </summary>
      public static void ToSoapInternal(ConvertContext context, XmlWriter writer, Args args) {

         if (String.IsNullOrEmpty(args.Name)) {
            context.VIDebug.Assert(
               false, 
               "The required 'args.Name' argument was not provided");
            return;
         }

         string str = args.Object as string;
         System.Collections.IEnumerable enumerable = args.Object as System.Collections.IEnumerable;

         //Write arrays, if this is not an array object AND the expected cennot type is an enumerable
         if(enumerable != null && str == null && args.ExpectedType != null)
         {
            if(typeof(System.Collections.IEnumerable).IsAssignableFrom(args.ExpectedType))
            {
               ToSoapVisitor visitor = new ToSoapVisitor(writer, context, args.ParentSoapNamespace);
               visitor.ResolveArrayObject(args.Name, enumerable);
               return;
            }
         }

         //Get some basic serialization information for this object... 
         string typeAttribute = null;
         System.Type type = args.Object.GetType();

         //Search for a namespace... need to be able to distinguis between just missing namespaces  
         //and VERY priliminary 2.1 server responses
         string soapNamespace = null;
         // Namespace order: an explicit one first; in legacy mode none at all; otherwise the
         // parent's namespace.
         if(!String.IsNullOrEmpty(args.SoapNamespace))   
            soapNamespace = args.SoapNamespace;
         else
         {
            if(context.VersionInfo.UseLegacyNamespaceResolution == true)
               soapNamespace = null;
            else if(!String.IsNullOrEmpty(args.ParentSoapNamespace))
               soapNamespace = args.ParentSoapNamespace;
          }
         
         //Use the "soap" name and use the base soap namespace..
         writer.WriteStartElement(args.Name, soapNamespace);

         //Write out a default namespace using the unique declarartion namespace class mechanism   
         typeAttribute = GetNamespace(context, type);
         // When the object's type has a version namespace, it is declared with a prefix so that
         // the type attribute can refer to it.
         if (!String.IsNullOrEmpty(typeAttribute))
            SetNamespaceAttribute(writer, typeAttribute);    
               
         // Only the root element declares the xsi and xsd prefixes; nested elements rely on these
         // being in scope.
         if(args.IsRoot)
         {
            writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
         }

         // Faults take their own layout and skip the normal type attribute and value handling, so
         // the element is closed here.
         if(args.Object is VirtualInfrastructure.FaultObject)
         {
            ToSoapFault(context, writer, args);
            writer.WriteEndElement();
            return;
         }
         

         // Must come before any content, because attributes cannot be written once the value has
         // started.
         SetTypeAttribute(writer, context, args.Object, args.ExpectedType);   
         if (str != null) {
            // vmodl string are really XmlStrings. Currently this is converted into a normal string
            // but these strings may later need to be escaped are we depend on the XmlWriter to do these escapes.
            writer.WriteValue(str);
         }
         else if (args.Object is IVmodlVisitable) {
            // Children inherit the type's version namespace; if there is none, typeAttribute is
            // null and they get no inherited namespace.
            ToSoapVisitor visitor = new ToSoapVisitor(writer, context, typeAttribute);
            ((IVmodlVisitable)args.Object).Visit(visitor);
         }
         else if (args.Object is System.Collections.IEnumerable) {
            // Collections without a collection expected type are wrapped in this element, and each
            // item is named after its element type.
            ToSoapVisitor visitor = new ToSoapVisitor(writer, context, null);
            visitor.ResolveArrayObject(null, enumerable);
         }
         else if (args.Object is System.Enum) {
            string enumValue = TypeTransform.VmodlEnumValue(args.Object);
            writer.WriteValue(enumValue);
         }
         else if (args.Object is System.Type) {
            //Note, this really is VMODL "any" type which is always represented in a soap object as its type name
            string vmodlTypeName = context.NameMap.ToSoapTypeName((System.Type)args.Object);
            writer.WriteValue(vmodlTypeName);
         }
        else if (args.Object is System.DateTime) {
            DateTime dt  = (System.DateTime)args.Object;
            // Dates are always converted to UTC before writing, so local times shift by the
            // machine's offset.
            DateTime dtUtc = dt.ToUniversalTime();
            writer.WriteValue(dtUtc);
         }
         else if(args.Object is System.Uri) {
            Uri uri = (System.Uri)args.Object;
            writer.WriteValue(uri.ToString());
         }
         else if (args.Object is VirtualInfrastructure.Binary) {
            //When serializing a "Binary" object really convert it to a byte[] and let
            //writer figure out to do with it... 
            byte[] buff = (byte[])(VirtualInfrastructure.Binary)args.Object;
            // Binary content is written as base64 element text.
            writer.WriteBase64(buff, 0, buff.Length);
         }
         else {
            //We only expect to hit this condition for primitive types at the momemnt.
            context.VIDebug.Assert(args.Object is System.ValueType);
            // Any other value is written by XmlWriter's own value conversion; a non-primitive that
            // gets here depends on what WriteValue accepts.
            writer.WriteValue(args.Object);
         }

         writer.WriteEndElement();
      }

      /// <summary>
      /// Serializes a fault in a format that the vmodl parser would expect it to be formatted in a
      /// soap response.
      /// </summary>
      public static void ToSoapFault(ConvertContext context, System.Xml.XmlWriter writer, Args args)
      {
         VirtualInfrastructure.FaultObject faultObj = args.Object as VirtualInfrastructure.FaultObject;
         if(faultObj == null)
            return;

         // The outer element is given the LocalizedMethodFault type, and the actual fault becomes
         // its nested "fault" child.
         LocalizedMethodFault localized = new LocalizedMethodFault();
         SetTypeAttribute(writer, context, localized, null);

         string faultNs = GetNamespace(context, typeof(LocalizedMethodFault));
         

         writer.WriteStartElement("fault", faultNs);
         SetTypeAttribute(writer, context, faultObj, null);

         //Serialize everything BUT the exception messages into the fault package..
         ToSoapVisitor visitor = new ToSoapVisitor(writer, context,faultNs);
         // Writes every field of the fault except "msg"; the message is written separately after
         // the fault element.
         visitor.ProcessProperties(faultObj);

         //This is the end of the fault...
         writer.WriteEndElement();

         //Serialize the rest of the localized exception..
         ToSoapInternal(context, writer, new Args("localizedMessage",((System.Exception)faultObj).Message, null, faultNs));
      }
      #endregion

      #region IVmodlVisitor Members
        void IVmodlVisitor.Accept(VirtualInfrastructure.ArrayObject value) {
           ResolveArrayObject(null, value);
        }

        void IVmodlVisitor.Accept(VirtualInfrastructure.DataObject value) {
           ProcessProperties(value);
        }

        void IVmodlVisitor.Accept(VirtualInfrastructure.FaultObject value) {
           ProcessProperties(value);
        }

        void IVmodlVisitor.Accept(VirtualInfrastructure.ManagedObject value) {
            System.Type type = value.GetType();

            // Type
            string stype = _context.NameMap.ToSoapTypeName(type);
            // The managed object reference carries its type and server id as attributes and its id
            // as text.
            _writer.WriteAttributeString("type", stype);

            // ServerGuid
            _writer.WriteAttributeString("serverGuid", value.ServerUuid);

            // Value
            _writer.WriteValue(value.Id);
        }

        void IVmodlVisitor.Accept(VirtualInfrastructure.MethodName value) {

           //Map the method internal method name to the soap name
           string methodName = _context.MethodMap.GetSoapMethodInfo(value);

           // A method with no soap mapping leaves the element empty instead of throwing.
           if(methodName != null)
             _writer.WriteValue(methodName);
           else
           {
              _context.VIDebug.Assert(false, "Method " + value.ToString() + " could not be mapped to soap method name.");
           }
        }

      /// <summary>
      /// Property paths are also exactly a printable as plain text in soap objects..
      /// </summary>
      void IVmodlVisitor.Accept(VirtualInfrastructure.PropertyPath value) {
          _writer.WriteValue(value.Value);
      }
        #endregion
      #region Helper Properties and Methods ///
      public static void SetNamespaceAttribute(XmlWriter writer, string soapNamespace)
      {
         //if the namespace is not defined set it now as a default namespace
         if (soapNamespace == null)
            return;

         //if the name space is allready associated with a prefix allready then leave it alone.
         string prefix = writer.LookupPrefix(soapNamespace);
         // A namespace is declared only once per scope; the prefix is taken from the text after
         // the first ':', for example "urn:vim25" gives "vim25", and the whole string when there
         // is no ':'.
         if (prefix == null)
         {
            prefix = soapNamespace.Substring(soapNamespace.IndexOf(":")+1);
            writer.WriteAttributeString("xmlns", prefix, null, soapNamespace);
         }
      }

      private static string GetNamespace(ConvertContext context, System.Type type)
      {
         string soapNamespace = null;

         // In legacy mode types never get a version namespace.
         if (!context.VersionInfo.UseLegacyNamespaceResolution)
         {
            string vmodlVersion = VirtualInfrastructure.TypeInfo.GetTypeVersion(type);
            if (!String.IsNullOrEmpty(vmodlVersion))
                soapNamespace = context.VersionInfo.GetSoapNamespace(vmodlVersion);
         }
         return soapNamespace;
      }

      private static void SetTypeAttribute(XmlWriter writer, ConvertContext context, object vmodlObj, System.Type expectedType)
      {
        // These types are written as plain text, and the reader knows their type from context, so
        // no xsi:type is written.
        if (vmodlObj == null ||  
            vmodlObj is VirtualInfrastructure.PropertyPath || 
            vmodlObj is VirtualInfrastructure.MethodName ||
            vmodlObj is System.Type)
        {
            return;
        }
          
         System.Type type = vmodlObj.GetType();

       // A runtime type equal to the expected field type needs no xsi:type; subclasses still get
       // one.
       if (type == expectedType)
            return;

         string vmodlTypeName = null;

         // Managed objects always write the reference type, not their own class name.
         if (vmodlObj is VirtualInfrastructure.ManagedObject)
         {
            vmodlTypeName = "ManagedObjectReference";
         }else{
            vmodlTypeName = context.NameMap.ToSoapTypeName(type);
         }

        string soapNamespace = null;
        if (!context.VersionInfo.UseLegacyNamespaceResolution)
        {
            if (vmodlObj is VirtualInfrastructure.ManagedObject)
            {
               if(context.VersionInfo.UsingInternalApi)
                  soapNamespace = "urn:internalvim25";
               else
                  soapNamespace = "urn:vim25";
            }
            else
            {
                string vmodlVersion = TypeInfo.GetTypeVersion(type);
                if (vmodlVersion != null)
                    soapNamespace = context.VersionInfo.GetSoapNamespace(vmodlVersion);
            }
        }

        if(vmodlTypeName == null)
            return;


        // Writes xsi:type as a qualified name, and the writer finds or declares the prefix for
        // soapNamespace.
        writer.WriteStartAttribute("type", "http://www.w3.org/2001/XMLSchema-instance");
        writer.WriteQualifiedName(vmodlTypeName, soapNamespace);
        writer.WriteEndAttribute();
      }

      //Convert the src to soap objects and write it into the writer..
      void ProcessProperties(object src) {
          if (src == null)
          {
              _context.VIDebug.Assert(false, "Cannot process null object");
              return;
          }

         System.Type type = src.GetType();
         VirtualInfrastructure.Utils.ReadOnlySet<VirtualInfrastructure.TypeInfo.PropertyInfoEx> fields
            = VirtualInfrastructure.TypeInfo.GetFields(type);


         //We need to skip the localized message property for faults since it is 
         //serialized completely differently...
         bool skipLocalized = src is FaultObject;

         //export each of the fields..
         foreach (VirtualInfrastructure.TypeInfo.PropertyInfoEx field in fields)
         {
            // Faults leave out "msg", because ToSoapFault writes the message as localizedMessage.
            if (skipLocalized && field.Name == "msg")
               continue;
            // Null fields are left out entirely; only nulls inside arrays get an xsi:nil element.
            object fieldValue = field.GetValue(src);

            //ignore null valued fields
            if (fieldValue == null)
               continue;

            //if the field is a linked object or it is an array of objects
            //then we need to resolve it in a special way...
            bool isLinked = field.LinkCategory == VirtualInfrastructure.TypeInfo.LinkType.Link;

            //Each fild can have a different version string.
            string soapNamespace = null;
            if (!_context.VersionInfo.UseLegacyNamespaceResolution)
            {
                // The namespace comes from the declaring type, so inherited fields keep the
                // version of the base type that added them.
                string vmodlVersion = VirtualInfrastructure.TypeInfo.GetTypeVersion(field.DeclaringType);
                soapNamespace = _context.VersionInfo.GetSoapNamespace(vmodlVersion);
            }

            // Linked fields are written as the Key of the target object, not as the full object.
            if (isLinked)
            {
               if(field.IsArray)
               {
                  ResolveLinkArray(field.Name, fieldValue as VirtualInfrastructure.ArrayObject, soapNamespace);
               }else{
                  ResolveLink(field.Name, fieldValue,soapNamespace);
               }
            }
            else
            {
               //As a convinence hint we pass along the field type as the expected/primary type.  This allows
               //us to omit writing out type attributes for vmodl scalar values in soap...
               ToSoapInternal(_context, _writer, new Args(field.Name, fieldValue, field.FieldType, soapNamespace));
            }
         }
      }

      void ResolveLink(string name, object src, string ns) {
          string key = GetLinkKey(src);

          // Objects that are not Identifiable are dropped after the assert.
          if (key == null)
              return;

          _writer.WriteElementString(name, ns, key);
      }

      string GetLinkKey(object obj) {
          if (obj == null)
              return null;


          VirtualInfrastructure.Identifiable identifiable = obj as VirtualInfrastructure.Identifiable;
          if (identifiable != null)
              return identifiable.Key;

          _context.VIDebug.Assert(false,
                      "DataObject is not Identifiable");

          return null;
      }

      void ResolveLinkArray(string name, System.Collections.IEnumerable src, string ns) {
          if (src == null)
              return;

          string key;
          // Null entries are skipped, while non-null entries with no key become xsi:nil elements,
          // so the two cases come out differently.
          foreach (object obj in src) {
                if(obj == null)
                    continue;

                key = GetLinkKey(obj);
                if (key == null) {
                        _writer.WriteStartElement(name, ns);
                        _writer.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
                        _writer.WriteEndElement();
                    
                } else {
                    _writer.WriteElementString(name,ns,key);
                }
          }
      }
      
      void ResolveArrayObject(string name, System.Collections.IEnumerable src) {
          if (src == null)
              return;

          if (src is string)
          {
             _context.VIDebug.Assert(false,
                 "String is not an array type");
              return;
          }

          IEnumerator enumerator = src.GetEnumerator();

          //Don't write empty arrays..
          bool isEmpty = !enumerator.MoveNext();
          if (isEmpty)
              return;

          System.Type elemType = null;

          // The element type allows xsi:type to be left out on items of exactly that type; plain
          // IEnumerable items always carry one.
          if (src is VirtualInfrastructure.ArrayObject)
          {
             elemType = VirtualInfrastructure.ArrayObject.GetElementType(src.GetType());
          }else if(src is System.Array)
          {
             elemType = src.GetType().GetElementType();
          }else{
             elemType = null;
          }

          string soapNamespace = _parentSoapNamespace;

          //Set this element name if we need to...
          if(name == null) {

            soapNamespace = null;
            if(elemType == null)
               name = "any";
            else
               name = _context.NameMap.ToSoapTypeName(elemType);



          }
          
            do {
                object obj = enumerator.Current;

                if (obj == null) {
                   // Nil items use the parent namespace even when the named items above were set
                   // to no namespace.
                   _writer.WriteStartElement(name, _parentSoapNamespace);
                   _writer.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
                   _writer.WriteEndElement();
                }
                else
                {
                   ToSoapInternal(_context, _writer, new Args(name, obj, elemType, soapNamespace));
                }
            } while (enumerator.MoveNext());
        }
      #endregion
      #region Member Data /////////////////
      private ConvertContext _context;
        private SoapNameMap _nameMap;
      private XmlWriter _writer;
      //Indicates the parent element for soap object, this is used to 
      //avoid having to add a redundant namespace to each object.
      string _parentSoapNamespace;
      #endregion
   }
}
