// Stands in for EvteTo.VimServices, the client of the servers' search web service and its
// server-spec helpers. Written from the callers in src/. The search service here answers from the
// property collectors of the services it was given instead of from the web service.
using System;
using System.Collections.Generic;
using VirtualInfrastructure;
using VmomiSupport;

namespace EvteTo.VimServices
{
   /// <summary>
   /// How the search service logs in to its web service.
   /// </summary>
   public enum LoginMethod
   {
      TICKETSOURCE,
      NTLM,
      KERBEROS
   }

   public enum CollectionModifyType
   {
      ADD,
      REMOVE
   }

   /// <summary>
   /// Where and how the search service logs in.
   /// </summary>
   public class LoginSpec
   {
      public string WebServicesUrl { get; set; }
      public LoginMethod LoginMethod { get; set; }
      public SimpleDataSource<string> AuthenticationTicketSource { get; set; }
      public string SspiKerberosSPN { get; set; }
   }

   /// <summary>
   /// Searches the inventories of a set of services.
   /// </summary>
   public interface SearchService
   {
      /// <summary>
      /// Makes the providers of search results (a Search.Factory2).
      /// </summary>
      object Factory { get; }

      void ModifyServiceCollection(Service service, CollectionModifyType modifyType);

      /// <summary>
      /// Logs in again through another service of the group, with its login spec.
      /// </summary>
      void RedirectTo(Service service, LoginSpec loginSpec);
   }

   public interface SearchService2 : SearchService
   {
      VcService StartupService { get; set; }
   }

   /// <summary>
   /// A server as the service directory lists it.
   /// </summary>
   public interface VimServerInfo
   {
      string Name { get; }
      string Uuid { get; }
      Uri Url { get; }
   }

   public interface VimServerSpec : VimServerInfo
   {
      new string Name { get; set; }
      new string Uuid { get; set; }
      new Uri Url { get; set; }
   }
}

namespace EvteTo.VimServices.Search
{
   public enum ComparisonOperator
   {
      Eq,
      Ne,
      Contains,
      DoesNotContain,
      BeginsWith,
      DoesNotBeginWith,
      EndsWith,
      DoesNotEndWith,
      Is
   }

   public interface Factory2
   {
      /// <summary>
      /// The entities of the given type under container, with their properties.
      /// </summary>
      ObjectSetProvider<VmomiSupport.Providers.ObjectView<T>> NewObjectViewSetProvider<T>(ManagedObject container, Type type)
         where T : Vmomi.ManagedEntity;
   }

   public static class Utils
   {
      public static SearchService NewSearchService(VcService service, LoginSpec loginSpec)
      {
         if (service == null)
         {
            throw new ArgumentNullException("service");
         }
         if (loginSpec == null)
         {
            throw new ArgumentNullException("loginSpec");
         }
         return new SearchServiceImpl(service, loginSpec);
      }

      public static VimServerSpec NewVimServerSpec()
      {
         return new VimServerSpecImpl();
      }
   }

   internal sealed class VimServerSpecImpl : VimServerSpec
   {
      public string Name { get; set; }
      public string Uuid { get; set; }
      public Uri Url { get; set; }
   }

   internal sealed class SearchServiceImpl : SearchService2, Factory2, IDisposable
   {
      private readonly List<Service> _services = new List<Service>();
      private VcService _startupService;
      private LoginSpec _loginSpec;
      private bool _disposed;

      internal SearchServiceImpl(VcService startupService, LoginSpec loginSpec)
      {
         _startupService = startupService;
         _loginSpec = loginSpec;
      }

      public object Factory
      {
         get { return this; }
      }

      public VcService StartupService
      {
         get { return _startupService; }
         set { _startupService = value; }
      }

      public void ModifyServiceCollection(Service service, CollectionModifyType modifyType)
      {
         if (service == null)
         {
            return;
         }
         lock (_services)
         {
            if (modifyType == CollectionModifyType.ADD)
            {
               if (!_services.Contains(service))
               {
                  _services.Add(service);
               }
            }
            else
            {
               _services.Remove(service);
            }
         }
      }

      public void RedirectTo(Service service, LoginSpec loginSpec)
      {
         if (loginSpec == null)
         {
            throw new ArgumentNullException("loginSpec");
         }
         VcService vcService = service as VcService;
         if (vcService != null)
         {
            _startupService = vcService;
         }
         _loginSpec = loginSpec;
      }

      /// <summary>
      /// Answers for containers of the services in the collection, from their property collectors.
      /// </summary>
      public ObjectSetProvider<VmomiSupport.Providers.ObjectView<T>> NewObjectViewSetProvider<T>(ManagedObject container, Type type)
         where T : Vmomi.ManagedEntity
      {
         if (_disposed)
         {
            throw new ObjectDisposedException("SearchService");
         }
         Vmomi.ManagedEntity entity = container as Vmomi.ManagedEntity;
         if (entity == null)
         {
            throw new ArgumentException("The search container must be a managed entity", "container");
         }
         lock (_services)
         {
            if (!_services.Contains(entity.Service))
            {
               throw new ArgumentException("The container's service is not searched by this search service", "container");
            }
         }
         return VirtualInfrastructure.ObjectSetProvider.Factory.NewFullUpdatesObjectSetProvider<T>(entity, type);
      }

      public void Dispose()
      {
         _disposed = true;
         lock (_services)
         {
            _services.Clear();
         }
      }
   }
}
