using System;
using System.Threading;

namespace VirtualInfrastructure.Utils
{
   /// <summary>
   /// A re-entrant reader/writer lock used with using blocks:
   /// <c>using (lck.ReaderLock) { ... }</c>. A thread that holds the writer lock may take the
   /// reader or writer lock again. A thread that holds only the reader lock and asks for the
   /// writer lock gets a LockRecursionException rather than a deadlock.
   /// </summary>
   public class RWLock
   {
      private readonly ReaderWriterLockSlim _lock =
         new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

      /// <summary>Takes the reader lock; disposing the result releases it.</summary>
      public IDisposable ReaderLock
      {
         get
         {
            _lock.EnterReadLock();
            return new Releaser(_lock, false);
         }
      }

      /// <summary>Takes the writer lock; disposing the result releases it.</summary>
      public IDisposable WriterLock
      {
         get
         {
            _lock.EnterWriteLock();
            return new Releaser(_lock, true);
         }
      }

      private sealed class Releaser : IDisposable
      {
         private ReaderWriterLockSlim _lock;
         private readonly bool _write;

         public Releaser(ReaderWriterLockSlim lck, bool write)
         {
            _lock = lck;
            _write = write;
         }

         public void Dispose()
         {
            ReaderWriterLockSlim lck = Interlocked.Exchange(ref _lock, null);
            if (lck == null)
               return;
            if (_write)
               lck.ExitWriteLock();
            else
               lck.ExitReadLock();
         }
      }
   }
}
