/*
 * Logs in to the server given on the command line, prints the inventory tree and logs out. Main
 * builds the client and login specs, posts StartLogin onto a Windows Forms synchronization context
 * and runs a message loop, and the service reports progress and completion through callbacks.
 * OnLoginCompleted prints the tree through PrintNode, sets the shared exit code to 0 only on full
 * success, and ends the loop in every case so that Main can return that code.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using VirtualInfrastructure;
using VirtualInfrastructure.Soap;
using VmomiSupport;

namespace Example
{
   /// <summary>
   /// Logs in to a server, prints the login progress and the inventory tree, then logs out.
   /// Usage: Example.exe URL USER PASSWORD, e.g. http://127.0.0.1:8080/sdk admin secret
   /// </summary>
   public static class Program
   {
      private static VcService _service;
      /// <summary>
      /// Stays 1 unless OnLoginCompleted gets through the whole success path; Main returns it once
      /// the message loop ends.
      /// </summary>
      private static int _exitCode = 1;

      [STAThread]
      public static int Main(string[] args)
      {
         if (args.Length != 3) {
            Console.Error.WriteLine("usage: Example.exe URL USER PASSWORD");
            // Exit code 2 marks wrong usage, apart from 1 for a failed login.
            return 2;
         }
         Uri url = new Uri(args[0]);

         ClientSpec clientSpec = ServiceManager.NewClientSpec();
         clientSpec.InformalServerName = url.Host;
         clientSpec.SoapServiceInfo = new SoapServiceInfo(null);
         _service = ServiceManager.NewVcService(clientSpec);
         _service.LoginProgressChanged += OnLoginProgress;

         LoginSpec loginSpec = ServiceManager.NewLoginSpec();
         loginSpec.Url = url;
         loginSpec.UserName = args[1];
         loginSpec.Password = args[2];

         // The login reports back through the UI synchronization context, so it is started
         // from the Windows Forms message loop.
         SynchronizationContext.SetSynchronizationContext(
            new WindowsFormsSynchronizationContext());
         SynchronizationContext.Current.Post(delegate {
               _service.StartLogin(loginSpec, OnLoginCompleted, false);
            }, null);
         // The posted StartLogin runs once this loop is pumping, and the call blocks until
         // OnLoginCompleted calls Application.ExitThread.
         Application.Run(new ApplicationContext());
         return _exitCode;
      }

      private static void OnLoginProgress(object sender, LoginProgressChangedEventArgs e)
      {
         Console.WriteLine("Progress: {0}", e.ProgressText);
      }

      private static void OnLoginCompleted(object sender, LoginCompletedEventArgs e)
      {
         try {
            Console.WriteLine("Login: {0}", e.CompletionStatus);
            if (e.CompletionStatus != LoginCompletionStatus.Success) {
               if (e.Error != null) {
                  Console.WriteLine("  {0}: {1}", e.Error.GetType().Name, e.Error.Message);
               }
               // The finally block still runs, so the loop ends and Main returns 1.
               return;
            }
            Console.WriteLine("Inventory:");
            PrintNode(_service.Inventory.Root, 1);
            _service.Logout();
            Console.WriteLine("Logged out.");
            _exitCode = 0;
         } catch (Exception exc) {
            Console.WriteLine(exc);
         } finally {
            // Without this, Application.Run in Main would never return.
            Application.ExitThread();
         }
      }

      private static void PrintNode(InventoryTreeNode node, int depth)
      {
         if (node == null) {
            return;
         }
         // Indents two spaces per level, e.g. the root at depth 1 gets two spaces and its children
         // four; "?" stands for a node with no managed object.
         Console.WriteLine("{0}{1} ({2})", new string(' ', 2 * depth), node.Name,
            node.ManagedObject == null ? "?" : node.ManagedObject.GetType().Name);
         // Children are loaded on demand: subscribing to them fetches them (synchronously here).
         node.SetChildrenDataSubscription(typeof(Program), true, InvocationType.Sync);
         foreach (InventoryTreeNode child in node.childNodes) {
            PrintNode(child, depth + 1);
         }
      }
   }
}
