/*
 * Carries a toast message, its ToastType and an operation id.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace TalmeVio.Data.Lordanor
{
    public class ToastNotification
    {
        public string Message { get; set; }
        public ToastType Type { get; set; }
        public string OperationId { get; set; }
    }
}
