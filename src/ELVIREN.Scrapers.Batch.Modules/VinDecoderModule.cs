using System.Data;
using ELVIREN.Scrapers.Batch.Service;

namespace ELVIREN.Scrapers.Batch.Modules;

/// <summary>
/// Not an ISMModule: it takes a whole table of VINs rather than one customer row.
/// </summary>
public class VinDecoderModule
{
    private readonly VinDecoderService _service;

    // Constructor for the VinDecoder Module
    public VinDecoderModule(VinDecoderService service)
    {
        _service = service;
    }

    // Run method to decode vehicle identification numbers (VINs)
    public async Task Run(DataTable vinsToDecode)
    {
        await _service.Decode(vinsToDecode);
    }
}
