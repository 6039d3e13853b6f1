using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.MetaData
{

   public class TaskImpl : Task
   {

      ///<summary>
      /// Constructor
      ///</summary>
      ///<param name="service">Service instance, containing TaskManager Info</param>
      public TaskImpl( VmomiSupport.Service service )
      {
         mService = service;
      }

      ///<summary>
      /// Load Task Methods Description Metadata (list of available tasks
      /// supported by the VC Server)
      ///</summary>
      public Dictionary<string, Vmomi.ElementDescription> Descriptions
      {
         get
         {
            // Loaded once; if loading fails, the message is shown and null is returned, so the
            // next access tries again.
            if ( mDescriptionDictionary == null )
            {
               try
               {
                  CreateTaskDescription();
               }
               catch ( Exception e )
               {
                  MessageBox.Show( e.Message );
               }
            }
            return mDescriptionDictionary;
         }
      }

      ///<summary>
      /// Load or reload task metadata
      /// (Currently VC loads this up by first creating the descriptions.  This
      /// is for incremental refreshes if necessary.)
      ///</summary>
      public void CreateTaskDescription()
      {
         //already in memory, just return
         if ( mDescriptionDictionary != null )
            return;

         // Server call made once per load; its exceptions reach the Descriptions getter.
         Vmomi.TaskDescription taskDesc = mService.ServiceInstanceContent.TaskManager.GetDescription();

         mDescriptionDictionary = new Dictionary<string, Vmomi.ElementDescription>( 128 );
         Vmomi.ElementDescription elemDesc = null;
         try
         {
            // A failure while copying the entries is ignored and leaves the dictionary partly
            // filled.
            for ( int i = 0; i < taskDesc.MethodInfo.Count; i++ )
            {
               elemDesc = taskDesc.MethodInfo[i];
               // Descriptions without a key are skipped; a duplicate key throws and stops the copy
               // at that point.
               if ( elemDesc.Key != null )
               {
                  mDescriptionDictionary.Add( elemDesc.Key, elemDesc );
               }
            }
         }
         catch
         {             
         }
      }

      public Vmomi.ElementDescription GetTaskMetaData( string taskMethodName )
      {
         Dictionary<string, Vmomi.ElementDescription> descriptions = Descriptions;
         if ( descriptions != null && descriptions.ContainsKey( taskMethodName ) )
         {
            return descriptions[taskMethodName];
         }
         else
         {
            return null;
         }
      }


      public string GetTaskMetaDataLabel( string taskMethodName )
      {
         if ( taskMethodName != null )
         {
            Vmomi.ElementDescription elem = GetTaskMetaData( taskMethodName );
            if ( elem != null )
            {
               return  elem.Label;
            }
            else
            {
               // Method names the server did not describe produce a marker label rather than null.
               return "** NO DESCRIPTION FOR: " + taskMethodName.ToString();
            }
         }

         return "** INVALID METHOD NAME";
      }

      private Dictionary<string, Vmomi.ElementDescription> mDescriptionDictionary;
      private VmomiSupport.Service mService;
   } //(end of class)
} //(end of namespace)
