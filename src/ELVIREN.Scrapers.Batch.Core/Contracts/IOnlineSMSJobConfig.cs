/*
 * Settings for an online SMS batch job, covering shuffling, batch size, lookback days, names and
 * the CompareDetails array. CurrentCompareDetailsIndex is the only settable member.
 */
using ELVIREN.Scrapers.Batch.Core.Models;

namespace ELVIREN.Scrapers.Batch.Core.Contracts
{
    public interface IOnlineSMSJobConfig
    {
        bool Shuffle { get; }
        int BatchSize { get; }
        string I_CST { get; }
        string E_CST { get; }
        int LookbackDays { get; }
        string AppName { get; }
        string ScraperKey { get; }
        CompareDetails[] CompareDetails { get; }
        int CurrentCompareDetailsIndex { get; set; }
        string Schema { get; }
    }
}
