// Stand-in for the management server, for the library's tests and its example (not the real
// server). This file: the console entry point.
//    mono StandInServer.exe --port 8080 [--nfc-port N] [--user NAME --password PASSWORD] [--data FILE]
using System;
using System.Threading;

namespace StandInServer
{
   public static class Program
   {
      public static int Main(string[] args)
      {
         int port = 8080, nfcPort = 0;
         string user = null, password = null, data = null;
         for (int i = 0; i + 1 < args.Length; i += 2)
         {
            switch (args[i])
            {
               case "--port": port = int.Parse(args[i + 1]); break;
               case "--nfc-port": nfcPort = int.Parse(args[i + 1]); break;
               case "--user": user = args[i + 1]; break;
               case "--password": password = args[i + 1]; break;
               case "--data": data = args[i + 1]; break;
               default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
         }
         if (args.Length % 2 != 0)
         {
            Console.Error.WriteLine("usage: StandInServer.exe --port N [--nfc-port N] [--user NAME --password PASSWORD] [--data FILE]");
            return 2;
         }
         var server = new Server(data);
         if (user != null) server.Data.Users[user] = password ?? "";
         server.Start(port, nfcPort);
         Console.WriteLine("stand-in server listening on " + server.Url + " and authd/NFC on port " + server.NfcPort + " (users: " + string.Join(", ", server.Data.Users.Keys) + ")");
         var done = new ManualResetEvent(false);
         Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
         AppDomain.CurrentDomain.ProcessExit += (s, e) => server.Stop();
         done.WaitOne();
         server.Stop();
         return 0;
      }
   }
}
