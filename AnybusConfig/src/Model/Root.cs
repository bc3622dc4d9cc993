/*
 * Holds a project's title text and its components. Setting Text raises a change notification only
 * when the value actually differs, and the component list starts out empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace AnybusConfig.Model
{
    /// <summary>
    /// The project. Components point back to it through Parent, hence IsReference.
    /// </summary>
    [JsonObject(IsReference = true)]
    public class Root : Notifier
    {
        private string text;
        public string Text
        {
            get { return text; }
            set
            {
                if (text != value)
                {
                    text = value;
                    RaisePropertyChanged("Text");
                }
            }
        }

        public IList<Component> Components { get; set; }

        public Root()
        {
            // An ObservableCollection lets bound views see components being added or removed, but
            // the setter accepts any IList, and an assigned list may not notify.
            Components = new ObservableCollection<Component>();
        }
    }
}
