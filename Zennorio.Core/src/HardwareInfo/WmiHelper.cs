using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zennorio.Core.HardwareInfo
{
   /// <summary>
   /// The helper class to search for WMI classes and their properties.
   /// </summary>
   public static partial class WmiHelper
   {
      /// <summary>
      /// The default string comparer used for class and property names when parsing WMI responses.
      /// </summary>
      public static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;


      /// <summary>
      /// Searches for a structured WMI class item with specified properties.
      /// If no properties are specified, all properties of the class are being looked for.
      /// </summary>
      public static Result Search(Query query)
      {
         // Blocks on the completion token until the observer's Completed event cancels it; the
         // constructor also cancels it itself when the class cannot be opened, so the wait always
         // ends once the query finishes or fails.
         var wmiQuery = new AsyncWmiQuery(query);
         {
            //wait for query to finish
            wmiQuery.Token.WaitHandle.WaitOne();

            //run the routine for writing the results
            var result = wmiQuery.GetResult();
            // Release disposes the token source and the management class and detaches the
            // handlers, so the result must be built before this call.
            wmiQuery.Release();
            return result;
         }
      }

      /// <summary>
      /// Async search for a structured WMI class item with specified properties.
      /// If no properties are specified, all properties of the class are being looked for.
      /// </summary>
      public static Task<Result> SearchAsync(Query query, CancellationToken token)
      {
         // The query starts as soon as it is constructed, before the caller's token is registered.
         var wmiQuery = new AsyncWmiQuery(query);
         {
            var tsc = new TaskCompletionSource<Result>();
            // Runs when the query completes, on the thread that cancels the token, or immediately
            // if the query already failed in its constructor.
            wmiQuery.Token.Register(() =>
            {
               //run the routine for writing the results
               tsc.TrySetResult(wmiQuery.GetResult());
               wmiQuery.Release();
            });
            if (token.CanBeCanceled)
            {
               // Cancelling the caller's token only stops the observer; the task is still
               // completed through the Completed event, with whatever instances arrived before
               // that.
               token.Register(() =>
               {
                  wmiQuery?.Cancel();
               });
            }
            return tsc.Task;
         }
      }


      /// <summary>
      /// Encapsulates a specific WMI class and properties to be searched for.
      /// </summary>
      public class Query
      {
         public string ClassName { get; }
         public ReadOnlyCollection<string> PropertyNames { get; }

         /// <summary>
         /// An empty or null property list means every regular and system property of each instance
         /// is read.
         /// </summary>
         public Query(string className, params string[] properties)
         {
            if (string.IsNullOrWhiteSpace(className))
            {
               throw new ArgumentException("Invalid class name!");
            }
            ClassName = className;

            // set properties
            if (properties?.Length > 0)
            {
               foreach (var p in properties)
               {
                  if (string.IsNullOrWhiteSpace(p))
                  {
                     throw new ArgumentException("Invalid property name!");
                  }
               }
               // Copied so later changes to the caller's array cannot alter the query.
               PropertyNames = new ReadOnlyCollection<string>((string[])properties.Clone());
            }
            else
            {
               PropertyNames = Empty;
            }
         }


         private static readonly ReadOnlyCollection<string> Empty = new ReadOnlyCollection<string>(new string[0]);
      }


      /// <summary>
      /// Encapsulates the complete WMI query result along with missing class and properties.
      /// </summary>
      public class Result
      {
         public string ClassName { get; }

         public bool ClassFound { get; }

         public ReadOnlyCollection<ClassInstance> Instances { get; }


         public Result(string name, ClassInstance[] instances)
         {
            if (string.IsNullOrWhiteSpace(name))
            {
               throw new ArgumentException("Invalid class name!");
            }
            ClassName = name;
            // A null instance array marks the class as not found, which is different from a class
            // found with zero instances.
            ClassFound = (instances != null);
            Instances = new ReadOnlyCollection<ClassInstance>(instances ?? Empty);
         }


         /// <summary>
         /// Gets the valid values found for the given WMI property in all instances.
         /// </summary>
         public string[] GetValidValues(string propertyName)
         {
            var valid = new List<string>();
            foreach (var i in Instances)
            {
               var findings = i.GetValidValue(propertyName);
               if (!string.IsNullOrEmpty(findings))
               {
                  valid.Add(findings);
               }
            }
            return valid.ToArray();
         }

         /// <summary>
         /// Gets the valid value for the given WMI property from any instance.
         /// </summary>
         public string GetFirstValidValue(string propertyName)
         {
            foreach (var i in Instances)
            {
               var findings = i.GetValidValue(propertyName);
               if (!string.IsNullOrEmpty(findings))
               {
                  return findings;
               }
            }
            return null;
         }

         /// <summary>
         /// Gets the longest valid value for the given WMI property from any instance.
         /// </summary>
         public string GetLongestValidValue(string propertyName)
         {
            string longest = null;
            foreach (var i in Instances)
            {
               var findings = i.GetValidValue(propertyName);
               if (!string.IsNullOrEmpty(findings))
               {
                  if (string.IsNullOrEmpty(longest))
                  {
                     longest = findings;
                  }
                  else
                  {
                     // On equal lengths the later value wins, because SelectLongerString returns
                     // the second string unless the first is strictly longer.
                     longest = SelectLongerString(longest, findings);
                  }
               }
            }
            return longest;
         }


         public JObject ToJSON() => new JObject(
            new JProperty("name", ClassName),
            new JProperty("instances", ClassFound ? new JArray(Instances.Select(i => i.ToJSON()).ToArray()) : null));

         public override string ToString() => ToJSON().ToString(Formatting.Indented);

         public static JArray ToJSON(params ReadOnlyCollection<Result>[] results)
         {
            if (results is null || results.Length == 0)
            {
               return new JArray();
            }

            // Null collections are skipped, but null results inside a collection are not filtered
            // and would fail on ToJSON.
            var array = results
               .Where(r => r != null)
               .SelectMany(i => i)
               .Select(result => result.ToJSON())
               .ToArray();
            return new JArray(array);
         }


         private static readonly ClassInstance[] Empty = new ClassInstance[0];


         /// <summary>
         /// Encapsulates the properties values of a specific WMI class instance.
         /// </summary>
         public class ClassInstance
         {
            /// <summary>
            /// Checks if a given WMI property is found under a certain class instance.
            /// </summary>
            public bool? HasProperty(string propertyName)
            {
               if (string.IsNullOrWhiteSpace(propertyName))
               {
                  return false;
               }
               // Lookups are case-insensitive only if the dictionary passed in was built with a
               // case-insensitive comparer.
               if (propertiesFound.ContainsKey(propertyName))
               {
                  return true;
               }
               for (int i = 0; i < propertiesMissing.Length; ++i)
               {
                  if (Comparer.Equals(propertiesMissing[i], propertyName))
                  {
                     return false;
                  }
               }
               return null;
            }

            /// <summary>
            /// Gets the raw value of a given WMI property under a certain class instance.
            /// </summary>
            public string GetValue(string propertyName)
            {
               if (string.IsNullOrWhiteSpace(propertyName))
               {
                  return null;
               }
               return propertiesFound.TryGetValue(propertyName, out string value) ? value : null;
            }

            /// <summary>
            /// Gets the value of a property under a certain class instance, which is found and contains valid non-empty data.
            /// </summary>
            public string GetValidValue(string propertyName)
            {
               var value = GetValue(propertyName);
               return IsInvalidPropertyValue(value) ? null : value;
            }


            public JObject ToJSON() => new JObject(
               new JProperty("properties", new JObject(
                  propertiesFound.Select(pair => new JProperty(pair.Key, pair.Value)).ToArray())),
               new JProperty("missingProperties", new JArray(propertiesMissing)));

            public override string ToString() => ToJSON().ToString(Formatting.Indented);


            public ClassInstance(Dictionary<string, string> properties, string[] missing)
            {
               propertiesFound = properties ?? throw new ArgumentNullException(nameof(properties));
               propertiesMissing = missing ?? Empty;
            }


            private readonly Dictionary<string, string> propertiesFound;
            private readonly string[] propertiesMissing;


            private static readonly string[] Empty = new string[0];
         }
      }


      /// <summary>
      /// Checks if a value is empty or is a known invalid pattern.
      /// </summary>
      public static bool IsInvalidPropertyValue(string propertyValue)
      {
         // Null, empty and whitespace-only values count as invalid.
         if (string.IsNullOrWhiteSpace(propertyValue))
         {
            return true;
         }
         else
         {
            propertyValue = propertyValue?.Trim();
            // Placeholder texts are matched case-insensitively after trimming, so " unknown " is
            // also invalid.
            return (Comparer.Equals(propertyValue, "To Be Filled By O.E.M.")
               || Comparer.Equals(propertyValue, "Unknown")
               || Comparer.Equals(propertyValue, "Unspecified")
               || Comparer.Equals(propertyValue, "None")
               || Comparer.Equals(propertyValue, "NULL")
               || Comparer.Equals(propertyValue, "NIL"));
         }
      }

      public static string SelectLongerString(string str1, string str2)
      {
         int len1 = str1?.Length ?? 0;
         int len2 = str2?.Length ?? 0;
         // Null counts as length 0; for example ("ab", "cd") returns "cd", and (null, "") returns
         // "".
         return (len1 > len2) ? str1 : str2;
      }


      /// <summary>
      /// Merges all duplicate values by using the provided callback event.
      /// It is meant for simplifying the search results into a single set of unique objects.
      /// The passed items should implement IEquatable and IComparable of the same type as the passed objects (or null).
      /// </summary>
      public static T[] Merge<T>(T[] objects, Func<T, T, T> mergeDuplicates)
      {
         // Null or empty input is returned as it is rather than as a new array.
         if (objects is null || objects.Length == 0)
         {
            return objects;
         }
         if (mergeDuplicates is null)
         {
            throw new ArgumentNullException(nameof(mergeDuplicates));
         }
         // Only interfaces implemented by T itself are checked, so a base type's implementation
         // does not satisfy the check.
         if ((!typeof(T).GetInterfaces().Contains(typeof(IEquatable<T>))
            || !typeof(T).GetInterfaces().Contains(typeof(IComparable<T>))))
         {
            throw new InvalidOperationException("IEquatable<T> or IComparable<T> was not found!");
         }

         //convert to list
         var orderedList = objects.ToList();

         //rolling algorithm, find identical elements and merge then recursively
         var index1 = 1;
         while (index1 < orderedList.Count)
         {
            //start from the second item and roll back for identical items
            var index2 = -1;
            // Each item is compared with the items already kept before it, so after the loop no
            // two kept items are equal.
            for (int i = 0; i < index1; ++i)
            {
               if (((IEquatable<T>)orderedList[index1]).Equals(orderedList[i]))
               {
                  index2 = i;
                  break;
               }
            }

            //merge on duplicates or go to the next object
            if (index2 != -1)
            {
               // The merged result replaces the earlier item, and the later one is removed, so
               // index1 stays put and now points at the next item.
               orderedList[index2] = mergeDuplicates(orderedList[index2], orderedList[index1]);
               orderedList.RemoveAt(index1);
            }
            else
            {
               ++index1;
            }
         }

         //ensure order and return as an array
         orderedList.Sort();
         return orderedList.ToArray();
      }
   }
}//end of Zennorio.Core.HardwareInfo namespace
