namespace VirtualInfrastructure.Soap.Interfaces
{
   /// <summary>
   /// Filled by the generated soap tables: pairs each method name (the path of its field under
   /// VmomiSupport.MetaTypes, e.g. "Vmomi.Folder.CreateFolder") with its wire operation name.
   /// </summary>
   public interface ISoapMethodMap
   {
      void AddMethod(string vmodlName, string soapName);
   }
}
