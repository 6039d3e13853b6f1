using System;

namespace VirtualInfrastructure
{
   /// <summary>
   /// The wire name of a property of a data object or fault.
   /// </summary>
   [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
   public class FilteredAsAttribute : Attribute
   {
      public FilteredAsAttribute(string name) { Name = name; }
      public string Name { get; }
   }

   /// <summary>
   /// The property holds the key of a linkable object instead of the object itself.
   /// </summary>
   [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
   public class LinkAttribute : Attribute
   {
   }

   /// <summary>
   /// The property holds objects that link properties may refer to by key.
   /// </summary>
   [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
   public class LinkableAttribute : Attribute
   {
   }

   /// <summary>
   /// The member may be absent (null).
   /// </summary>
   [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
   public class OptionalAttribute : Attribute
   {
   }

   /// <summary>
   /// The version of the server API that brought in the type or property.
   /// </summary>
   [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
   public class VmodlVersionAttribute : Attribute
   {
      public VmodlVersionAttribute(string name) { Name = name; }
      public string Name { get; }
   }

   /// <summary>
   /// Marks a proxy method that reads the managed object's property of this wire name.
   /// </summary>
   [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
   public class PropertyAccessorAttribute : Attribute
   {
      public PropertyAccessorAttribute(string name) { Name = name; }
      public string Name { get; }
   }

   /// <summary>
   /// Marks the asynchronous form of a proxy method or property accessor.
   /// </summary>
   [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
   public class AsyncAttribute : Attribute
   {
   }
}
