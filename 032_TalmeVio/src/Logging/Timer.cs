/*
 * Ends a Serilog timed operation and its Activity together in a single Dispose, and keeps the
 * span's name, type, target and extra properties on the Activity. Every access checks for null, so
 * either one may be absent.
 */
using System;
using System.Diagnostics;

namespace TalmeVio.Logging
{
    /// <summary>
    /// Timer over a Serilog timed operation and the Activity started for it.
    /// The name, type, target and properties are kept as tags of the Activity.
    /// </summary>
    public class Timer : ITimer
    {
        private readonly IDisposable _operation;
        protected readonly Activity _activity;

        public Timer(IDisposable operation, Activity activity)
        {
            _operation = operation;
            _activity = activity;
        }

        public string Name
        {
            get => _activity?.DisplayName;
            set { if (_activity != null) _activity.DisplayName = value; }
        }

        public string Type { get => GetTag("type"); set => SetTag("type", value); }

        public string Target { get => GetTag("target"); set => SetTag("target", value); }

        public void SetProperties(params (string name, object value)[] properties)
        {
            // Each value is stored as its ToString text; a null value is passed on as null.
            foreach (var (name, value) in properties)
                SetTag(name, value?.ToString());
        }

        /// <summary>
        /// A tag stored as anything other than a string reads as null.
        /// </summary>
        protected string GetTag(string name) => _activity?.GetTagItem(name) as string;

        protected void SetTag(string name, string value) => _activity?.SetTag(name, value);

        public void Dispose()
        {
            // The finally stops the Activity even when disposing the operation throws, so the span
            // still ends.
            try
            {
                _operation?.Dispose();
            }
            finally
            {
                _activity?.Stop();
            }
        }
    }
}
