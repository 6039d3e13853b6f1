using System;

namespace VirtualInfrastructure.Soap.Interfaces
{
   /// <summary>
   /// Filled by the generated soap tables: pairs each binding type with its wire type name.
   /// </summary>
   public interface ISoapNameMap
   {
      void AddTypeMap(Type vmodlType, string soapTypeName);
   }
}
