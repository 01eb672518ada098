/*
 * Exception that wraps another exception under the application's localized crash message and keeps
 * the original as InnerException.
 */
using System;
using System.Reflection;

namespace PingPlotter.Mac.Models {
	[Obfuscation(ApplyToMembers = true)]
	public class AppCrashedException : Exception {
		public AppCrashedException(Exception ex) : base(global::Resources.StringTable.AppCrashedMessage(), ex) {
		}
	}
}
