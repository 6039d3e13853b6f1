using VirtualInfrastructure;
using VirtualInfrastructure.Utils;
using Comp = EvteTo.VimServices.Search.ComparisonOperator;
using DynamicPropertyArray = Vmomi.DynamicPropertyArray;

namespace VmomiSupport.Providers
{
   /// <summary>
   /// One object of a set together with the properties retrieved for it.
   /// </summary>
   public class ObjectView<T>
   {
      private readonly T _entity;
      private readonly DynamicPropertyArray _properties;

      public ObjectView(T entity, DynamicPropertyArray properties)
      {
         _entity = entity;
         _properties = properties ?? new DynamicPropertyArray();
      }

      public T Entity
      {
         get { return _entity; }
      }

      public DynamicPropertyArray Properties
      {
         get { return _properties; }
      }
   }

   /// <summary>
   /// Keeps an object when its property compares to Value by the operator.
   /// </summary>
   public class FilterCriterion
   {
      private readonly PropertyPath _property;
      private readonly Comp _comparisonOperator;
      private readonly object _value;

      public FilterCriterion(PropertyPath property, Comp comparisonOperator, object value)
      {
         _property = property;
         _comparisonOperator = comparisonOperator;
         _value = value;
      }

      public PropertyPath Property
      {
         get { return _property; }
      }

      public Comp ComparisonOperator
      {
         get { return _comparisonOperator; }
      }

      public object Value
      {
         get { return _value; }
      }
   }

   /// <summary>
   /// An object set that carries the given properties of each object.
   /// </summary>
   public interface ObjectViewSetProvider<T> : ObjectSetProvider<ObjectView<T>>
   {
      ReadOnlySet<PropertyPath> PropertiesToRetrieve { get; set; }
   }

   public interface FilteredObjectSetProvider<T> : ObjectSetProvider<T>
   {
      ReadOnlySet<FilterCriterion> FilteringCriteria { get; set; }
   }
}
