/*
 * Decodes a table of VINs through the repair shop portal and exports the expanded rows in batches.
 * It logs in once with the configured default account and loads the VIN table schema. It then
 * hands the rows to the decoder in chunks of 100, exporting each decoded chunk before starting the
 * next.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ELVIREN.Clients.RepairShopPortal;
using ELVIREN.Scrapers.Batch.Core.Contracts.Data;
using ELVIREN.Scrapers.Batch.Core.Extensions;
using ELVIREN.Scrapers.Batch.Core.Models;
using ELVIREN.Scrapers.Batch.Data;
using System.Data;

namespace ELVIREN.Scrapers.Batch.Service;

public class VinDecoderService
{
    private readonly VinDecoder decoder;
    private readonly IAutoRepairSmsRepository smsRepo;
    private readonly RepairShopPortalClient rspClient;
    private readonly RspOptions rspOptions;
    private readonly ILogger logger;

    public VinDecoderService(
        VinDecoder decoder,
        IAutoRepairSmsRepository smsRepo,
        RepairShopPortalClient rspClient,
        IOptions<RspOptions> rspOptions,
        ILogger<VinDecoderService> logger
    )
    {
        this.decoder = decoder;
        this.smsRepo = smsRepo;
        this.rspClient = rspClient;
        this.rspOptions = rspOptions.Value;
        this.logger = logger;
    }

    public async Task Decode(DataTable vinToDecode)
    {
        // An empty table returns before the login, so no portal or schema call is made.
        if (vinToDecode.Rows.Count == 0) { return; }

        logger.LogDebug("Login to rsp");
        await rspClient.Login(rspOptions.DefaultUsername, rspOptions.DefaultPassword);

        logger.LogDebug("Getting schema");
        var schema = smsRepo.GetVinTableSchema();

        int processed = 0;

        logger.LogDebug("Decoding {Count} vins", vinToDecode.Rows.Count);
        // in chunks
        foreach (var chunk in vinToDecode.Chunkify(100))
        {
            // Receives the running count of decoded rows; this counts decoder output rows, which
            // need not equal the input rows handled so far.
            var expanded = await decoder.DecodeVin(rspClient, chunk, schema, processed);

            // Each chunk is exported as soon as it is decoded, so an exception in a later chunk
            // leaves the earlier chunks already exported.
            smsRepo.ExportVins(expanded);

            processed += expanded.Rows.Count;
            logger.LogDebug("{Count}/{Total} vins decoded", processed, vinToDecode.Rows.Count);
        }
    }
}
