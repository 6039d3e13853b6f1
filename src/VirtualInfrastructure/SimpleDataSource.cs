namespace VirtualInfrastructure
{
   /// <summary>
   /// Hands out one value per call, for example a session ticket for each login.
   /// </summary>
   public interface SimpleDataSource<T>
   {
      T Next();
   }
}
