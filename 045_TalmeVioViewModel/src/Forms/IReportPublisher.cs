/*
 * Declares a form that is configured with extension XML documents keyed by Guid and a
 * publishTemplate flag.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace TalmeVio.ViewModel.Forms;

public interface IReportPublisher : IForm
{
	void Configure(Dictionary<Guid, XmlDocument> extensions, bool publishTemplate);
}
