/*
 * Endpoint and app credentials that the CM Workplace channel is built from.
 */
namespace Galravia.Communication.Models.CMWorkplace
{
    public class APIDetails
    {
        public string api { get; set; }
        public string appID { get; set; }
        public string SecrectKey { get; set; }
    }
}
