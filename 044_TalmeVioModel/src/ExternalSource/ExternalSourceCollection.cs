/*
 * A serialisable list of ExternalSource items under an externalsources element, with a list of
 * exceptions that starts empty.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Xml.Serialization;

namespace TalmeVio.Model.ExternalSource
{
    public class ExternalSourceCollection : SerialisableObjectCollection<ExternalSource>
    {
        public ExternalSourceCollection() : base("externalsources")
        {
            Exceptions = new List<Exception>();
        }

        public List<Exception> Exceptions { get; set; }
    }
}
