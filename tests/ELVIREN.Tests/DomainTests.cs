/*
 * Tests of the batch domain classes using in-memory DataTables. Stored builds a typed row
 * (DateTime, decimal) shaped like persisted data, and Scraped builds an all-string row shaped like
 * scraper output. The validator test shows ColumnDataRowComparer matching those two kinds of row,
 * and shows when paging should stop. The other tests write DataSets through FileWriter into a
 * temporary folder, read them back and archive them, then map scraped strings into the stored
 * schema with the two mappers.
 */
using ELVIREN.Scrapers.Batch.Domain;

namespace ELVIREN.Tests;

public class DomainTests
{
    /// <summary>
    /// The single row (Ann, 2024-01-05, 5.00m) is the baseline that the validator and the mapper
    /// tests compare against.
    /// </summary>
    private static DataTable Stored()
    {
        var table = new DataTable("Reviews");
        table.Columns.Add("Name", typeof(string));
        table.Columns.Add("Date", typeof(DateTime));
        table.Columns.Add("Rating", typeof(decimal));
        table.Rows.Add("Ann", new DateTime(2024, 1, 5), 5.00m);
        return table;
    }

    /// <summary>
    /// Columns are added without a type, so they default to string and every value stays text, as
    /// it does when scraped.
    /// </summary>
    private static DataRow Scraped(string name, string date, string rating)
    {
        var table = new DataTable();
        foreach (var c in new[] { "Name", "Date", "Rating" }) table.Columns.Add(c);
        return table.Rows.Add(name, date, rating);
    }

    [Fact]
    public void Validator_meets_stored_typed_rows_with_scraped_strings_and_stops_paging_there()
    {
        var validator = new ExistingDataValidator(true, new ColumnDataRowComparer(["Name", "Date", "Rating"]), new Lazy<DataTable>(Stored), null);

        // "ann " with "5" matches the stored Ann with 5.00m, so the comparer treats these as equal
        // despite case, the trailing space and the decimal places. A different date makes the rows
        // different.
        Assert.True(validator.Contains(Scraped("ann ", "2024-01-05", "5")));
        Assert.False(validator.Contains(Scraped("Ann", "2024-01-06", "5")));
        // Add returns false for a row that is already known, here the stored Ann written as "5.0".
        // It returns true only for a new row, and that row then counts as known, which is why the
        // second Bob is rejected.
        Assert.False(validator.Add(Scraped("Ann", "2024-01-05", "5.0")));
        Assert.True(validator.Add(Scraped("Bob", "2024-02-01", "4")));
        Assert.False(validator.Add(Scraped("Bob", "2024-02-01", "4")));
        Assert.True(validator.Contains(Scraped("Bob", "2024-02-01", "4")));
        // SelectValues covers both the stored rows and the rows added since.
        Assert.Equal(["Ann", "Bob"], validator.SelectValues("Name").Order());

        Assert.False(validator.SkipOnMatchFound([Scraped("Cy", "2024-03-01", "3")]));
        Assert.True(validator.SkipOnMatchFound([Scraped("Cy", "2024-03-01", "3"), Scraped("Ann", "2024-01-05", "5")]));
        var off = new ExistingDataValidator(false, new ColumnDataRowComparer(["Name"]), new Lazy<DataTable>(Stored), null);
        Assert.False(off.SkipOnMatchFound([Scraped("Ann", "", "")]));
        // GetSchema reports the stored table's typed columns, not the string columns of the
        // scraped rows.
        Assert.Equal(typeof(DateTime), validator.GetSchema().Columns["Date"]!.DataType);
    }

    [Fact]
    public void FileWriter_reads_back_typed_tables_archives_them_and_keeps_pending_files_on_clear()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var writer = new FileWriter(root);
        var set = new DataSet();
        set.Tables.Add(Stored());

        // The DataSet overload takes an extra name part, and the DataTable overload does not. The
        // file names begin with the site name, as the Tekion_Tekion_RO* and Google_* patterns
        // show.
        var file = writer.WriteToFile("Tekion", "42", "Tekion_RO_0001", set, DateTime.Now);
        var social = writer.WriteToFile("Google", "42", Stored(), DateTime.Now);
        var dir = writer.GetWorkingDirectory("Tekion", "42");
        Assert.Equal([file], Directory.GetFiles(dir, "Tekion_Tekion_RO*"));
        Assert.Equal([social], Directory.GetFiles(writer.GetWorkingDirectory("Google", "42"), "Google_*"));
        Assert.DoesNotContain(writer.GetConfigPath("Google", "42"), Directory.GetFiles(writer.GetWorkingDirectory("Google", "42"), "Google_*", SearchOption.AllDirectories));

        var read = new DataSet();
        read.ReadXml(file);
        // ReadXml restores the DateTime and decimal column types, so the written file carries the
        // schema along with the data.
        Assert.Equal(typeof(DateTime), read.Tables["Reviews"]!.Columns["Date"]!.DataType);
        Assert.Equal(5.00m, read.Tables["Reviews"]!.Rows[0]["Rating"]);

        // Clearing before archiving leaves the pending file in place. After ArchiveFile, no
        // Tekion_ file remains at the top of the folder, and the second clear leaves nothing in it
        // at any depth.
        writer.ClearWorkingDirectory("Tekion", "42");
        Assert.True(File.Exists(file));
        writer.ArchiveFile("Tekion", "42", file);
        Assert.Empty(Directory.GetFiles(dir, "Tekion_*"));
        writer.ClearWorkingDirectory("Tekion", "42");
        Assert.Empty(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void Mappers_convert_scraped_strings_into_the_stored_schema_with_the_account()
    {
        var account = new DataTable();
        account.Columns.Add("AccountId");
        account.Columns.Add("CustomerID");
        var drAccount = account.Rows.Add("A1", "C1");
        var row = Stored().Clone();
        row.Columns.Add("AccountId");
        row.Columns.Add("ScrapedOn", typeof(DateTime));
        row.Columns.Add("BigId");
        var exp = row.NewRow();

        var mapper = new SocialMediaMapper();
        // "a week ago" cannot become a DateTime, so Date stays DBNull, while "4" becomes the
        // decimal 4.
        mapper.StraightMap(Scraped("Ann", "a week ago", "4"), exp);
        mapper.MapAccountDetails(drAccount, exp, new DateTime(2024, 5, 1));
        Assert.Equal(DBNull.Value, exp["Date"]);
        Assert.Equal(4m, exp["Rating"]);
        Assert.Equal("A1", exp["AccountId"]);
        Assert.Equal(new DateTime(2024, 5, 1), exp["ScrapedOn"]);

        new OnlineSMSMapper().MapAccountDetails(drAccount, exp);
        // OnlineSMSMapper copies the account's CustomerID into BigId.
        Assert.Equal("C1", exp["BigId"]);
    }
}
