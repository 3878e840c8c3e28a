/*
 * Wraps an HttpClient for a dealer service API that logs in with email and password, searches
 * repair orders page by page, and reads the jobs of one repair order. Login posts the credentials
 * and hands the raw JSON reply to RestoreSession. RestoreSession pulls out the dealer and tenant
 * values and sets default headers on the shared client, so every later request is authenticated.
 * SaveSession returns that same JSON, so a later run can call RestoreSession instead of Login.
 * Login or RestoreSession must run before the search and job calls, and those two calls go through
 * a retry pipeline for non-success replies.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Retry;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ELVIREN.Scrapers.Tekion
{
    class TekionClient
    {
        /// <summary>
        /// The client is shared, and its DefaultRequestHeaders are changed by RestoreSession, so
        /// the headers affect every request sent through it. Relative URIs need the client's
        /// BaseAddress to be set.
        /// </summary>
        private HttpClient client;
        /// <summary>
        /// Holds the raw login JSON. It stays null until Login or RestoreSession runs, so
        /// SaveSession returns null before that.
        /// </summary>
        private string loginResponse;
        public string TenantId { get; private set; }
        public string DealerId { get; private set; }
        private readonly ResiliencePipeline<HttpResponseMessage> _pipeline;

        public TekionClient(HttpClient client, Microsoft.Extensions.Logging.ILogger logger) 
        {
            this.client = client;
            // Only non-success responses are retried, with Polly's default attempt count. The
            // delays grow from 10 seconds, roughly 10, 20 and 40 seconds before jitter. Exceptions
            // such as network failures are not matched by ShouldHandle, so they propagate at once.
            _pipeline = new ResiliencePipelineBuilder<HttpResponseMessage>()
                .AddRetry(new RetryStrategyOptions<HttpResponseMessage>
                {
                    BackoffType = DelayBackoffType.Exponential,
                    UseJitter = true,
                    Delay = TimeSpan.FromSeconds(10),
                    ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                        .HandleResult(result => !result.IsSuccessStatusCode),
                    OnRetry = result =>
                    {
                        // Outcome.Result is set here because the predicate only matches results,
                        // never exceptions.
                        logger.LogWarning("Retry {RetryCount} due to {StatusCode} after {Delay}", result.AttemptNumber, result.Outcome.Result.StatusCode, result.RetryDelay);
                        // Returns a completed ValueTask, because logging is the only work.
                        return default;
                    }
                })
                .Build();
        }
        /// <summary>
        /// Expects JSON with data.loginData holding dealerId, tenantName and access_token. The raw
        /// text is stored first, so SaveSession can return it exactly as given.
        /// </summary>
        public void RestoreSession(string loginData)
        {
            loginResponse = loginData;
            var responseJObject = (JToken)JsonConvert.DeserializeObject(loginData);
            DealerId = responseJObject.SelectToken("data.loginData.dealerId").Value<string>();
            TenantId = responseJObject.SelectToken("data.loginData.tenantName").Value<string>();
            // The roleId header is filled from the dealerId path, not from a separate field.
            AddDefaultRequestHeader(client, responseJObject, "data.loginData.dealerId", "dealerid");
            AddDefaultRequestHeader(client, responseJObject, "data.loginData.tenantName", "tenantname");
            AddDefaultRequestHeader(client, responseJObject, "data.loginData.dealerId", "roleId");
            AddDefaultRequestHeader(client, responseJObject, "data.loginData.access_token", "tekion-api-token");
        }
        public string SaveSession()
        {
            return loginResponse;
        }
        /// <summary>
        /// Login does not use the retry pipeline. A failed reply throws at EnsureSuccessStatusCode
        /// before any session state or header changes.
        /// </summary>
        public async Task<string> Login(string email, string password)
        {
            var loginPayload = new
            {
                email = email,
                password = password
            };

            var request = new HttpRequestMessage(HttpMethod.Post, $"/api/loginservice/p/authenticate/password")
            {
                Content = new StringContent(JsonConvert.SerializeObject(loginPayload), Encoding.UTF8, new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"))
            };
            var response = await client.SendAsync(request);
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadAsStringAsync();
            RestoreSession(result);
            return result;
        }
        /// <summary>
        /// Looks up the value by JSON path and then delegates to the name/value overload.
        /// </summary>
        private static void AddDefaultRequestHeader(HttpClient client, JToken token, string selector, string name)
        {
            string value = token.SelectToken(selector).Value<string>();
            AddDefaultRequestHeader(client, name, value);
        }

        private static void AddDefaultRequestHeader(HttpClient client, string name, string value)
        {
            // Add appends to an existing header instead of replacing it. Removing first means a
            // second RestoreSession replaces the value rather than sending two.
            client.DefaultRequestHeaders.Remove(name);
            client.DefaultRequestHeaders.Add(name, value);
        }
        /// <summary>
        /// start is the row offset and rows is the page size. The placeholders are plain text
        /// replacements, so start=100 and rows=50 give "start": 100, "rows": 50. Results are
        /// ordered by createdTime, newest first, and the body is built once and reused across
        /// retries.
        /// </summary>
        public async Task<JToken> GetRepairOrder(int start, int rows = 50)
        {
            var body = @"
                {
    ""tableRequest"": {
        ""pageInfo"": {
            ""start"": @start,
            ""rows"": @rows
        },
        ""sort"": [
            {
                ""order"": ""DESC"",
                ""field"": ""createdTime""
            },
            {
                ""order"": ""DESC"",
                ""field"": ""primaryTechnicianId""
            },
            {
                ""order"": ""DESC"",
                ""field"": ""createdTime""
            }
        ],
        ""searchText"": """",
        ""filters"": [],
        ""searchFields"": [
            ""CUSTOMER"",
            ""VEHICLE"",
            ""RO_NO"",
            ""TAG_NO"",
            ""PHONE"",
            ""FLEET_NO""
        ],
        ""requestOptions"": [
            ""LABEL"",
            ""ACTIVE_JOB_CLOCK_IN"",
            ""MPVI_MEDIA_COUNT"",
            ""RO_DAMAGES_MEDIA_COUNT""
        ],
        ""includeFields"": [
            ""id"",
            ""jobWorkStatus"",
            ""roNo"",
            ""status"",
            ""assignedTechIds"",
            ""flagId"",
            ""siteId"",
            ""tagNo"",
            ""teamId"",
            ""activeJobClockInPresent"",
            ""primaryAdvisorId"",
            ""promiseTime"",
            ""promiseTimeLocked"",
            ""computedPromiseTime"",
            ""jobCount"",
            ""nonVoidedJobCount"",
            ""transportType"",
            ""nonVoidedRecommendationCount"",
            ""recommendationApprovalStatus"",
            ""damageMediaCount"",
            ""createdDateTime"",
            ""createdTime"",
            ""ipStatus"",
            ""wpStatus"",
            ""cpStatus"",
            ""cashieringStatus"",
            ""priority"",
            ""calculatedPriority"",
            ""priorityOverridden"",
            ""warrantyClaimCount"",
            ""hasOilChange"",
            ""holdJobCount"",
            ""closedTime"",
            ""departmentId"",
            ""customerId"",
            ""serviceMode"",
            ""appointmentId"",
            ""mpviMedia"",
            ""roFlagLastUpdatedTime"",
            ""statusUpdatedTime"",
            ""drpIcLink"",
            ""inspectionCertificateId"",
            ""nonVoidedWarrantyPayJobsCount"",
            ""claimNoCount"",
            ""totalBillingTimeInSeconds"",
            ""totalSchedulingTimeInSeconds"",
            ""serviceId"",
            ""firstClosedTime"",
            ""invoice"",
            ""appointmentDateTime"",
            ""type"",
            ""closedBy"",
            ""lastInvoicedTime"",
            ""aggregatedCloseData"",
            ""paySplitTotalsV3.totalAmount"",
            ""paySplitTotalsV3.cpAmounts.amount"",
            ""paySplitTotalsV3.ipAmounts.amount"",
            ""paySplitTotalsV3.wpAmounts.amount"",
            ""additionalDetail.label"",
            ""additionalDetail.billingContactCustomerInfo"",
            ""additionalDetail.vehicleInfo"",
            ""additionalDetail.customerInfo"",
            ""additionalDetail.dropOffCustomerInfo"",
            ""searchDetail.dynamicTagsKeyword"",
            ""searchDetail.cpStatusKeyword"",
            ""searchDetail.ipStatusKeyword"",
            ""searchDetail.wpStatusKeyword"",
            ""searchDetail.totalGross"",
            ""searchDetail.totalGrossPercentage"",
            ""pickupTimeDetails.pickupTime""
        ]
    },
    ""lookupAssets"": []
}"
                .Replace("@start", start.ToString())
                .Replace("@rows", rows.ToString());

            // A new HttpRequestMessage is built inside the callback because one message instance
            // cannot be sent twice, and each retry needs its own.
            var result = await _pipeline.ExecuteAsync(async (CancellationToken ct) =>
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"/api/service-module/u/ro/v2/search")
                {
                    Content = new StringContent(body, Encoding.UTF8, new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"))
                };

                var response = await client.SendAsync(request, ct);
                return response;
            });

            // When retries run out, the pipeline returns the last failed response instead of
            // throwing. This call turns that response into an HttpRequestException.
            result.EnsureSuccessStatusCode();
            var responseBody = await result.Content.ReadAsStringAsync();
            return JToken.Parse(responseBody);
        }
        /// <summary>
        /// roId is placed into the path as given, without escaping. The reply is parsed as JSON
        /// with no check on its shape.
        /// </summary>
        public async Task<JToken> GetJobs(string roId)
        {
            var jobResponse = await _pipeline.ExecuteAsync(async (CancellationToken ct) =>
            {
                // The GET request carries an empty JSON array body. It uses the same retry rules
                // as the repair order search.
                var request = new HttpRequestMessage(HttpMethod.Get, $"/api/service-module/u/ro/{roId}/job")
                {
                    Content = new StringContent("[]", Encoding.UTF8, new System.Net.Http.Headers.MediaTypeHeaderValue("application/json"))
                };
                var response = await client.SendAsync(request, ct);
                return response;
                
            });
            // Throws once retries are exhausted and the last response is still a failure.
            jobResponse.EnsureSuccessStatusCode();
            var responseBody = await jobResponse.Content.ReadAsStringAsync();
            return JToken.Parse(responseBody);
        }
    }
}
