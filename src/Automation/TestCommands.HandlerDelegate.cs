/*
 * Declares the handler signature: a success flag, with output via result.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimMMO.Automation
{
    public static partial class TestCommands
    {
        private delegate bool Handler(string cmd, JObject args, out object result);
    }
}
