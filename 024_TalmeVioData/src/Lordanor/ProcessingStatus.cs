/*
 * Processing states; Active is 0 and the default, Deleted is -1.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using TalmeVio.Logging;

namespace TalmeVio.Data.Lordanor
{
    enum ProcessingStatus
    {
        Active = 0,
        New = 1,
        Updated = 2,
        Deleted = -1
    }
}
