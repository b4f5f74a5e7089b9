/*
 * Holds the columns chosen for an OpenAPI endpoint and turns them into a spreadsheet formula
 * string. GetFormula joins AddedColumns with commas, quotes the result, and for 200 or more
 * characters splits it into quoted pieces inside CONCATENATE. It builds an OpenAPIGetAutoResize
 * call for Get endpoints, an OpenAPISubscribe call for subscriptions, and an empty string for any
 * other verb. For subscriptions, reading FieldGroups recomputes the groups from the prefixes of
 * dotted column names, limited to PossibleFieldGroups when that list has entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ZenreVex.Application.CTP.ServiceModel;

namespace ZenreVex.Application.CTP.MVP
{
   public class FormulaModel : IModel,INotifyPropertyChanged
   {
      List<string> _fieldGroups = new List<string>();
      BindingList<string> _columns = new BindingList<string>();
      BindingList<string> _addedColumns = new BindingList<string>();
      string _desc;
      private string _url;

      public event PropertyChangedEventHandler PropertyChanged;


      /// <summary>
      /// Takes the text before the first dot of each column, maps Exchange to ExchangeInfo, skips
      /// OptionsData and Duration, strips "[]" and adds each group once; for example, "Quote.Bid"
      /// and "Quote.Ask" give one "Quote". Columns with no dot, or with a dot at position 0, are
      /// ignored. The list is appended to without being cleared, so groups found on earlier reads
      /// stay.
      /// </summary>
      void SetFieldGroups(BindingList<string> columns)
      {
         foreach (string col in columns)
         {
            string fieldGroup;
            int dotPos = col.IndexOf(".", StringComparison.Ordinal);
            if (dotPos > 0)
            {
               fieldGroup = col.Substring(0, dotPos);
               if (fieldGroup == "Exchange") fieldGroup = "ExchangeInfo";
               if (fieldGroup == "OptionsData") continue;
               if (fieldGroup == "Duration") continue;

               if (!_fieldGroups.Exists(el => el == fieldGroup.Replace("[]", "")))
                  _fieldGroups.Add(fieldGroup.Replace("[]", ""));
            }
         }

         // perform the intersection between possible and present columns
         if (PossibleFieldGroups.Any())
            _fieldGroups = _fieldGroups.Select(fg => fg.ToLowerInvariant())
               .Intersect(PossibleFieldGroups.Select(fg => fg.ToLowerInvariant())).ToList();
      }

      private void Fire(string propertyName)
      {
         if (PropertyChanged != null)
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }

      public BindingList<string> Columns
      {
         get { return _columns; }
         set
         {
            _columns = value;
            Fire("Columns");
         }
      }

      public string Url
      {
         get { return _url; }
         set { _url = value; }
      }

      public string Arguments { get; set; }

      public BindingList<string> AddedColumns
      {
         get { return _addedColumns; }
         set
         {
            _addedColumns = value;
            Fire("AddedColumns");
         }
      }

      public string Description
      {
         get { return _desc; }
         set
         {
 
                // Null, empty and unchanged values are ignored, so once set, Description cannot be
                // cleared and no event fires for a repeat.
                if (Description == value || string.IsNullOrEmpty(value) ) return;
            _desc = value;
            Fire("Description");
         }
      }

      public List<string> FieldGroups 
      {      //fieldGroups to request
          get
         {
            // Every read reruns SetFieldGroups on AddedColumns before returning the shared list.
            SetFieldGroups(AddedColumns);
            return _fieldGroups; 
         } 
      }
      public HttpVerb EndpointType { get; set; }
      public List<string> PossibleFieldGroups { get; set; }

      public string GetFormula(bool includeHeader)
      {
         var columns = string.Join(",", AddedColumns);
         string formula = string.Empty;

         List<string> substrings = new List<string>();
         int maxChars = 200;
         // Example: 450 joined characters give totalLoops 2, and i runs 0 to 2, producing pieces
         // of 200, 200 and 50 characters. At exactly 400, the last pass takes 0 characters and
         // adds an empty quoted piece.
         int totalLoops = columns.Length / maxChars;
         if (totalLoops != 0)
         {
            for (var i = 0; i <= totalLoops; i++)
            {
               int numCharOfSubStr = (i * maxChars) + maxChars < columns.Length
                  ? maxChars
                  : columns.Length - (i * maxChars);
               var subStr = columns.Substring(i * maxChars, numCharOfSubStr);
               substrings.Add("\"" + subStr + "\"");
            }

            columns = "CONCATENATE(" + string.Join(",", substrings) + ")";
         }
         else
         {
            // Below 200 characters the joined text becomes one quoted string, because joining a
            // one-element array returns it unchanged.
            columns = "\"" + string.Join(",", new[] { columns}) + "\"";
         }

         switch (EndpointType)
         {
            case HttpVerb.Get:
               // includeHeader is interpolated through bool.ToString, giving True or False in the
               // formula.
               formula = $"=OpenAPIGetAutoResize(\"{Url}\",{columns},{includeHeader})";
               break;
            case HttpVerb.Subscription:
               string fieldGroups = string.Join(",", FieldGroups);
               formula = $"=OpenAPISubscribe(\"" + Url + $"\",\"" + Arguments + $"\",\"{fieldGroups}\"," + columns + ")";
               break;
            default:
               break;
         }

         return formula;
      }




   }
}
