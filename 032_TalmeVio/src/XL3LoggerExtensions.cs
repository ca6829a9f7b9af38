using System;
using System.Data.Common;
using System.IO;
using System.Runtime.CompilerServices;
using TalmeVio.Logging;

namespace TalmeVio {
	public static class XL3LoggerExtensions {
		public static ITimer WithTypeAndTarget(this ITimer timer, string type, string target) {
			// A null timer is passed through so chained calls stay valid when timing is disabled.
			if (timer != null) {
				timer.Type = type;
				timer.Target = target;
			}
			return timer;
		}

		/// <summary>
		/// Sets the span name on the timer. Because ITimer is seldom exposed as the declared return type of functions (instead being wrapped
		/// in some kind of child interface by the implementation), this function returns its input. Thus the caller can preserve the original
		/// type to do further chaining.
		/// </summary>
		public static T WithName<T>(this T timer, string name) where T : class, ITimer {
			if (timer != null) {
				timer.Name = name;
			}
			return timer;
		}

		/// <summary>
		/// Sets the span name to a caller-oriented value - the member name, prefixed with the class or module inferred from
		/// the caller's source file name.
		/// </summary>
		public static T WithCallerName<T>(
			this T timer,
			[CallerMemberName] string memberName = "",
			[CallerFilePath] string sourceFilePath = "") where T : class, ITimer {

			// The owner comes from the caller's file name, so a method in a file whose name
			// differs from its class gets the file's name.
			return timer.WithName(CallerSpanName(memberName, sourceFilePath));
		}

		/// <summary>
		/// Appends a step name to the caller-oriented span name produced by <see cref="WithCallerName{T}"/> - i.e.
		/// "Class.Member.Step".
		/// </summary>
		public static T WithCallerStep<T>(
			this T timer,
			string step,
			[CallerMemberName] string memberName = "",
			[CallerFilePath] string sourceFilePath = "") where T : class, ITimer {

			return timer.WithName(CallerSpanName(memberName, sourceFilePath) + "." + step);
		}

		private static string CallerSpanName(string memberName, string sourceFilePath) {
			// Only the first dot is used, so "Report.Designer.cs" yields owner "Report".
			var fileName = Path.GetFileName(sourceFilePath ?? "");
			var dot = fileName.IndexOf('.');
			var owner = dot > 0 ? fileName.Substring(0, dot) : fileName;
			// With no usable file name the span name is just the member name, without a leading
			// dot.
			return owner.Length == 0 ? memberName : owner + "." + memberName;
		}

		public static ITimer WithTarget(this ITimer timer, Uri uri) {
			if (uri == null) {
				throw new ArgumentNullException(nameof(uri));
			}
			// The port is kept only when non-default, e.g. "host:8080" but plain "host" for port
			// 443 on https.
			string target = uri.IsDefaultPort ? uri.Host : uri.Authority;
			return timer.WithTypeAndTarget("HTTP", target);
		}

		public static ITimer WithTarget(this ITimer timer, DbConnection conn) {
			if (conn == null) {
				throw new ArgumentNullException(nameof(conn));
			}
			// DataSource is whatever the provider reports as the server and may be empty.
			return timer.WithTypeAndTarget("SQL", conn.DataSource);
		}
	}
}
