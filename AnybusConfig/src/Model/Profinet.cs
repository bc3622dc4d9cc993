/*
 * Fieldbus model object; IsReference makes Json.NET write each shared instance once and link later
 * uses back to it by reference.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Newtonsoft.Json;

namespace AnybusConfig.Model
{
    /// <summary>
    /// Fieldbus settings; Type is matched against Device.ProfinetType.
    /// </summary>
    [JsonObject(IsReference = true)]
    public class Profinet : Notifier
    {
        public string Text { get; set; }
        public int Type { get; set; }
        /// <summary>
        /// Starts as an empty observable list, so adds need no null check and bound views see each
        /// change.
        /// </summary>
        public IList<Parameter> Parameters { get; set; } = new ObservableCollection<Parameter>();
    }
}
