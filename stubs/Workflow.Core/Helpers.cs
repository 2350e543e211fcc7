// Stand-in for the workflow engine's helpers (RenvoVio.Workflow.Core.Helpers), which no registry
// serves here: the extension methods that the SlackPlugin classes call.
using System;
using System.Text.RegularExpressions;

namespace RenvoVio.Workflow.Core.Helpers
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// The member name of an enum value: the key of a parameter or a setting.
        /// </summary>
        public static string Name(this Enum value)
        {
            return value.ToString();
        }

        public static string ToLowerCaseString(this bool value)
        {
            return value ? "true" : "false";
        }

        /// <summary>
        /// "SaveRequestResult" becomes "Save Request Result".
        /// </summary>
        public static string CamelCasingToPhrase(this string value)
        {
            return Regex.Replace(value, "(?<=[a-z0-9])(?=[A-Z])", " ");
        }
    }
}
