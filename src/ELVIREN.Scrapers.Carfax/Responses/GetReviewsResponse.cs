/*
 * Nest a Reviews object inside Data inside a top-level response object.
 */
namespace ELVIREN.Scrapers.Carfax.Responses
{
    class Data
    {
        public Reviews Reviews { get; set; } = null!;
    }
    class GetReviewsResponse
    {
        public Data Data { get; set; } = null!;
    }
}
