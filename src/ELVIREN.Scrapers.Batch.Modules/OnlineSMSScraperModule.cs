using System.Data;
using ELVIREN.Scrapers.Batch.Core.Models;
using ELVIREN.Scrapers.Batch.Domain;
using ELVIREN.Scrapers.Batch.Service;
using ELVIREN.Scrapers.Core.Contract;

namespace ELVIREN.Scrapers.Batch.Modules;

public class OnlineSMSScraperModule : ISMModule
{
    private readonly OnlineSMSScraperService _service;
    private readonly OnlineSMSJobConfigOptions _options;
    private readonly FileWriter _writer;

    // Constructor for the OnlineSM Scraper Module
    public OnlineSMSScraperModule(OnlineSMSScraperService service, OnlineSMSJobConfigOptions options, FileWriter writer)
    {
        _service = service;
        _options = options;
        _writer = writer;
    }

    // Run method to execute the scraping and processing logic
    public async Task Run(DataRow drCustomer, string extra)
    {
        string accountId = drCustomer["CustomerID"].ToString()!;
        // Cleared once per customer, before the loop, so output written for earlier compare
        // details stays in place for later ones.
        _writer.ClearWorkingDirectory(_options.Value.AppName, accountId);
        foreach (var details in _options.Value.CompareDetails)
        {
            // A fresh validator set for each compare details: the parent table plus one per child,
            // keyed by table name.
            var validators = GetValidators(_service, accountId, details);

            // Matching is case-sensitive; any value other than ALL, FETCH or EXPRT runs neither
            // step.
            if (string.Equals(extra, "ALL") || string.Equals(extra, "FETCH"))
                await _service.FetchData(drCustomer, details, validators);

            // Adds only table names absent from the dictionary and keeps existing entries, so
            // export always has a validator for the parent and every child.
            AddMissingValidators(validators, _service, accountId, details);
            if (string.Equals(extra, "ALL") || string.Equals(extra, "EXPRT"))
                _service.ProcessReviews(drCustomer, details, validators);
        }
    }

    /// Ensures that all required validators are present in the validator dictionary.
    
    /// <param name="validators">The dictionary containing existing data validators. This dictionary is modified in place.</param>
    /// <param name="service">The service used to retrieve validators if they are missing.</param>
    /// <param name="accountId">The account ID associated with the customer.</param>
    /// <param name="details">The details containing information about validators, including parent and child compare details.</param>
    private static void AddMissingValidators(Dictionary<string, IExistingDataValidator> validators, OnlineSMSScraperService service, string accountId, CompareDetails details)
    {
        // Check and add validator for the parent table if missing
        if (!validators.ContainsKey(details.TableName))
            validators.Add(details.TableName, service.GetExistingDataValidator(accountId, details.TableName, details.CompareKeys));

        // Check and add validators for child tables if missing
        foreach (var childDetail in details.Children)
            if (!validators.ContainsKey(childDetail.TableName))
                validators.Add(childDetail.TableName, service.GetExistingDataValidator(accountId, childDetail.TableName, childDetail.CompareKeys));
    }

    private static Dictionary<string, IExistingDataValidator> GetValidators(OnlineSMSScraperService service, string accountId, CompareDetails details)
    {
        // Sized for the parent plus every child. Add throws if a child repeats the parent's table
        // name or another child's.
        Dictionary<string, IExistingDataValidator> validators = new(details.Children.Length + 1)
        {
            { details.TableName, service.GetExistingDataValidator(accountId, details.TableName, details.CompareKeys) }
        };
        
        foreach (var childDetail in details.Children)
            validators.Add(childDetail.TableName, service.GetExistingDataValidator(accountId, childDetail.TableName, childDetail.CompareKeys));
        
        return validators;
    }
}
