using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;

namespace Zennorio.Core.HardwareInfo
{
   /// <summary>
   /// The helper class to search for WMI classes and their properties.
   /// </summary>
   public static partial class WmiHelper
   {
      // Window management instrumentation classes are used for different purposes.
      // These classes are searched for their instances and properties.
      // Class instances are added incrementally with relevant property values when they are found.

      /// <summary>
      /// Encapsulates a single incremental WMI query task which can be performed asynchronously.
      /// </summary>
      private class AsyncWmiQuery
      {
         internal AsyncWmiQuery(Query q)
         {
            // Any failure to open the class or start the instance query is caught below and
            // reported as class not found with completion already signalled.
            query = q ?? throw new System.ArgumentNullException(nameof(q));
            instances = new List<EditableInstance>();
            cts = new CancellationTokenSource();
            try
            {
               watcher = new ManagementOperationObserver();
               watcher.ObjectReady += OnNextFound;
               watcher.Completed += OnCompleted;
               mclass = new ManagementClass(query.ClassName);
               // Results arrive through OnNextFound on the management threads, and OnCompleted
               // fires after the last one.
               mclass.GetInstances(watcher);
               classFound = true;
            }
            catch
            {
               classFound = false;
               // Cancels the token directly so that waiters are released even though no Completed
               // event will arrive.
               OnCompleted(watcher, null);
            }
         }


         private static void ReadProperty(ObjectReadyEventArgs obj, string propertyName, EditableInstance instance)
         {
            try
            {
               var value = obj.NewObject.GetPropertyValue(propertyName)?.ToString();
               // A property whose value is null is still stored as found, with a null value.
               instance.Properties.Add(propertyName, value);
            }
            catch
            {
               // A failed read, including a requested name the class does not have, is recorded as
               // missing instead of failing the whole instance.
               instance.MissingProperties.Add(propertyName);
            }
         }

         private void OnNextFound(object sender, ObjectReadyEventArgs obj)
         {
            // try-catch to ignore some inconsequential unstable exceptions of WMI ("access denied" and so on)
            try
            {
               // to avoid overwriting and concurrency issues, ensure only one thread at a time 
               lock (syncLock)
               {
                  // add and process a new class instance in the WMI response event handler
                  var singleObject = new EditableInstance();

                  //configure properties to search through
                  System.Collections.IEnumerable classProperties;
                  if (query.PropertyNames.Count > 0)
                  {
                     // parse requested properties
                     classProperties = query.PropertyNames;
                  }
                  else
                  {
                     // parse both regular and system properties as strings
                     string[] regularProperties;
                     try
                     {
                        regularProperties = obj.NewObject.Properties.Cast<PropertyData>().Select(pd => pd.Name).ToArray();
                     }
                     catch
                     {
                        regularProperties = new string[] { };
                     }
                     string[] systemProperties;
                     try
                     {
                        systemProperties = obj.NewObject.SystemProperties.Cast<PropertyData>().Select(pd => pd.Name).ToArray();
                     }
                     catch
                     {
                        systemProperties = new string[] { };
                     }

                     //merge both arrays
                     classProperties = new HashSet<string>(regularProperties.Concat(systemProperties), Comparer);
                  }

                  //parse each property found
                  foreach (string propertyName in classProperties)
                  {
                     ReadProperty(obj, propertyName, singleObject);
                  }

                  //add parsed object to the list
                  instances.Add(singleObject);
               }
            }
            catch
            {
               // discard instance if cannot be parsed
            }
         }

         private void OnCompleted(object sender, CompletedEventArgs obj)
         {
            // make sure all waiting threads receive notifications
            try
            {
               cts.Cancel();
            }
            catch (System.ObjectDisposedException)
            {
               // already released, nothing is waiting any more
            }
         }

         internal Result GetResult()
         {
            lock (syncLock)
            {
               // Snapshots the list under the lock so that instances arriving later do not change
               // the returned result.
               return new Result(query.ClassName, classFound ? instances.Select(i =>
                  new Result.ClassInstance(i.Properties, i.MissingProperties.ToArray())).ToArray() : null);
            }
         }

         internal void Release()
         {
            lock (syncLock)
            {
               // handle the case with possibility of recursive calls
               try
               {
                  cts.Dispose();
               }
               catch
               {
                  // ignore if cannot stop observer to avoid further exceptions
               }

               // free resources as soon as processing has been finished
               watcher.ObjectReady -= OnNextFound;
               watcher.Completed -= OnCompleted;

               // dispose WMI class
               try
               {
                  mclass.Dispose();
               }
               catch
               {
                  // ignore time-out and other issues and continue scanning
               }
            }
         }

         internal CancellationToken Token => cts.Token;

         /// <summary>
         /// Only requests a stop; completion is still reported through OnCompleted.
         /// </summary>
         internal void Cancel()
         {
            // handle the case with possibility of recursive calls
            try
            {
               watcher.Cancel();
            }
            catch
            {
               // ignore if cannot stop observer to avoid further exceptions
            }
         }


         private readonly Query query;
         private readonly bool classFound;
         private readonly List<EditableInstance> instances;
         private readonly object syncLock = new object();
         private readonly CancellationTokenSource cts;
         private readonly ManagementOperationObserver watcher;
         private readonly ManagementClass mclass;


         private class EditableInstance
         {
            /// <summary>
            /// Case-insensitive so that property lookups on the result ignore letter case.
            /// </summary>
            internal Dictionary<string, string> Properties { get; } = new Dictionary<string, string>(Comparer);

            internal HashSet<string> MissingProperties { get; } = new HashSet<string>(Comparer);
         }
      }
   }
}//end of Zennorio.Core.HardwareInfo namespace
