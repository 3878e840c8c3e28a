/*
 * Holds one ISocialMediaJobConfig set by Configure. Value stays null until then, and a later call
 * replaces it.
 */
using ELVIREN.Scrapers.Batch.Core.Contracts;

namespace ELVIREN.Scrapers.Batch.Core.Models
{
    public class SocialMediaJobConfigOptions
    {
        private ISocialMediaJobConfig? value;
        public ISocialMediaJobConfig? Value => value;

        public void Configure(ISocialMediaJobConfig options)
        {
            value = options;
        }
    }
}
