/*
 * Turns VIN rows into decoded rows shaped like a given schema, calling the portal client once per
 * VIN in sequence. In the returned table each input row has one output row: decoded values with
 * Success 1, or nulls with Success 0 when the client returns null or throws. A decode failure
 * therefore doesn't stop the batch.
 */
using Microsoft.Extensions.Logging;
using ELVIREN.Clients.RepairShopPortal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace ELVIREN.Scrapers.Batch.Data;

public class VinDecoder
{
    private readonly ILogger logger;

    public VinDecoder(ILogger<VinDecoder> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// processed is the count from earlier batches and only offsets the log index; with 100
    /// processed, the third row logs as [103].
    /// </summary>
    public async Task<DataTable> DecodeVin(RepairShopPortalClient rspClient, ICollection<DataRow> vins, DataTable schema, int processed)
    {
        var batch_count = 0;
        // Clone copies the columns but no rows, so the result starts empty.
        var table = schema.Clone();

        foreach (var row in vins)
        {
            batch_count++;
            var drow = table.NewRow();
            var vin = row["Vin"].ToString();
            var vin8 = row["vin8"].ToString();
            var vin10 = row["vin10"].ToString();
            try
            {
                var vinInfo = await rspClient.DecodeVin(vin);
                if (vinInfo is null)
                {
                    logger.LogError("[{Current}] Failed to decode vin for {Vin}", processed + batch_count, vin);
                    MapNull(drow, vin8, vin10);
                    table.Rows.Add(drow);
                    // The row has already been added here, so continue skips the add at the end of
                    // the loop.
                    continue;
                }

                logger.LogDebug("[{Current}] {Vin}: {Year} {Make} {Model} {Trim}", processed + batch_count, vin, vinInfo.Year, vinInfo.Make, vinInfo.Model, vinInfo.Trim);
                drow["year"] = Convert.ToInt32(vinInfo.Year);
                drow["Amake"] = vinInfo.Make;
                drow["Amodel"] = vinInfo.Model;
                drow["Asubmodel"] = vinInfo.Trim;
                drow["Vin8"] = vin8;
                drow["Vin10"] = vin10;
                drow["Success"] = vinInfo is null ? 0 : 1;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "[{Current}] Failed to decode vin for {Vin}", processed + batch_count, vin);
                // MapNull overwrites every column and clears any value set before the failure, for
                // example when Convert.ToInt32 throws on a Year that isn't a number.
                MapNull(drow, vin8, vin10);
            }

            table.Rows.Add(drow);
        }

        return table;
    }

    private void MapNull(DataRow drow, string vin8, string vin10)
    {
        drow["year"] = DBNull.Value;
        drow["Amake"] = DBNull.Value;
        drow["Amodel"] = DBNull.Value;
        drow["Asubmodel"] = DBNull.Value;
        drow["Vin8"] = vin8;
        drow["Vin10"] = vin10;
        drow["Success"] = 0;
    }
}
