/*
 * Holds one IOnlineSMSJobConfig set by Configure. Value stays null until then, and a later call
 * replaces it.
 */
using ELVIREN.Scrapers.Batch.Core.Contracts;

namespace ELVIREN.Scrapers.Batch.Core.Models
{
    public class OnlineSMSJobConfigOptions
    {
        private IOnlineSMSJobConfig? value;
        public IOnlineSMSJobConfig? Value => value;
        
        public void Configure(IOnlineSMSJobConfig options)
        {
            value = options;
        }
    }
}
