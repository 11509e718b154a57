/*
 * Holds one preference as a group, a name and a value, and adds a lookup over a collection of them
 * that returns, as a string, the value of the item with a given name.
 */
using System.Collections.Generic;
using System.Linq;

namespace ReaderUtils {
    public class FlowPreferenceItem {
        public string Group { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }

        public FlowPreferenceItem() {
            Group = string.Empty;
            Name = string.Empty;
            Value = null;
        }
        public FlowPreferenceItem(string group, string name, object value) {
            Group = group;
            Name = name;
            Value = value;
        }
    }

    public static class FlowPreferenceItemExtensions {
        public static string GetValue(this ICollection<FlowPreferenceItem> prefKeyList, string keyName) {
            // Matching ignores Group; SingleOrDefault throws if two items share the name, and no
            // match returns an empty string.
            var keyItem = prefKeyList.Where(x => x.Name == keyName).SingleOrDefault();
            if (keyItem != null) {
                return keyItem.Value.ToString();
            } else {
                return string.Empty;
            }
        }
    }
}
