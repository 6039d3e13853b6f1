namespace VmomiSupport.Services
{
   internal interface ServiceInternal2 : ServiceInternal, Service2
   {
      /// <summary>
      /// Drops the calling thread's headers once they went out with a request.
      /// </summary>
      void ClearThreadLocalHeaders();
   }
}
