/*
 * Maps component targets to and from directory names using one static table, and expands a target
 * framework moniker into the targets a project with that framework can use. Both name lookups read
 * the same dictionary, so an entry added there works in both directions.
 */
using System.Collections.Generic;

namespace Xamarin.Components {
    public static class ComponentTargetUtility {

        /// <summary>
        /// Keys use the default case-sensitive comparer, so "Android" finds nothing. Each target
        /// appears once, so the reverse lookup has only one possible answer.
        /// </summary>
        static Dictionary<string, ComponentTarget> targets = new Dictionary<string, ComponentTarget> {
            {"android", ComponentTarget.Android},
            {"ios", ComponentTarget.iOS},
            {"winphone-7.0", ComponentTarget.WinPhone_7_0},
            {"winphone-7.1", ComponentTarget.WinPhone_7_1},
            {"mobile", ComponentTarget.Mobile},
            {"winphone-8.0", ComponentTarget.WinPhone_8_0},
            {"winphone-8.1", ComponentTarget.WinPhone_8_1},
        };

        public static ComponentTarget? FromDirectoryName (string directoryName)
        {
            ComponentTarget target;
            // An unknown name gives null instead of throwing, but a null directoryName makes
            // TryGetValue throw.
            if (targets.TryGetValue (directoryName, out target))
                return target;
            return null;
        }

        public static string ToDirectoryName (this ComponentTarget target)
        {
            // Linear scan of the table; a target missing from it returns null.
            foreach (var pair in targets)
                if (pair.Value == target)
                    return pair.Key;
            return null;
        }

        public static IEnumerable<ComponentTarget> GetTargetsFromMoniker (string moniker)
        {
            // Iterator body, so it runs only when enumerated. Each phone profile also yields every
            // older phone target, newest first, then Mobile: "...Profile=WindowsPhone80" gives
            // WinPhone_8_0, WinPhone_7_1, WinPhone_7_0, Mobile.
            switch (moniker) {
            case "MonoTouch,Version=v1.0":
            case "MonoTouch,Version=v4.0":
                yield return ComponentTarget.iOS;
                yield return ComponentTarget.Mobile;
                break;
            case "Silverlight,Version=v4.0,Profile=WindowsPhone81":
                yield return ComponentTarget.WinPhone_8_1;
                yield return ComponentTarget.WinPhone_8_0;
                yield return ComponentTarget.WinPhone_7_1;
                yield return ComponentTarget.WinPhone_7_0;
                yield return ComponentTarget.Mobile;
                break;
            case "Silverlight,Version=v4.0,Profile=WindowsPhone80":
                yield return ComponentTarget.WinPhone_8_0;
                yield return ComponentTarget.WinPhone_7_1;
                yield return ComponentTarget.WinPhone_7_0;
                yield return ComponentTarget.Mobile;
                break;
            case "Silverlight,Version=v4.0,Profile=WindowsPhone71":
                yield return ComponentTarget.WinPhone_7_1;
                yield return ComponentTarget.WinPhone_7_0;
                yield return ComponentTarget.Mobile;
                break;
            case "Silverlight,Version=v4.0,Profile=WindowsPhone":
                yield return ComponentTarget.WinPhone_7_0;
                yield return ComponentTarget.Mobile;
                break;
            default:
                // Ordinal prefix match accepts any Android version: "MonoAndroid,Version=v2.2"
                // yields Android then Mobile. Other unmatched monikers yield an empty sequence.
                if (moniker.StartsWith ("MonoAndroid,Version=v", System.StringComparison.Ordinal)) {
                    yield return ComponentTarget.Android;
                    yield return ComponentTarget.Mobile;
                }
                break;
            }
        }
    }
}
