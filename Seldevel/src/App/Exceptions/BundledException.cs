/*
 * Rebuilds an exception from a JSON bundle, read with the caller's Json.NET settings. Its message
 * is the bundle's message, and the whole bundle stays available in Bundle.
 */
using System;
using Newtonsoft.Json;
using Seldevel.ExceptionManagement;

namespace App.Exceptions
{
    /// <summary>
    /// An error rebuilt from an exception bundle.
    /// </summary>
    public class BundledException : Exception
    {
        private BundledException(ExceptionBundle bundle) : base(bundle.Message)
        {
            this.Bundle = bundle;
        }

        public ExceptionBundle Bundle { get; }

        public static Exception FromJson(string json, JsonSerializerSettings settings)
        {
            return new BundledException(JsonConvert.DeserializeObject<ExceptionBundle>(json, settings));
        }
    }
}
