// Stand-in for the namespace SemVer of SemanticVersioning's older releases, which PackageManifest imports; the only
// served release (3.0.0) names it SemanticVersioning. This holds the Version that PackageManifest uses, handing on to
// SemanticVersioning 3.0.0, and reads and writes it in JSON as its string.
using Newtonsoft.Json;

namespace SemVer;

[JsonConverter(typeof(VersionJsonConverter))]
public class Version : IComparable<Version>
{
    private readonly SemanticVersioning.Version version;

    public Version(string input)
    {
        version = new SemanticVersioning.Version(input, loose: true);
    }

    public int CompareTo(Version other) => version.CompareTo(other?.version);

    public override string ToString() => version.ToString();

    public override bool Equals(object obj) => obj is Version other && version.Equals(other.version);

    public override int GetHashCode() => version.GetHashCode();

    private class VersionJsonConverter : JsonConverter<Version>
    {
        public override Version ReadJson(JsonReader reader, Type objectType, Version existingValue, bool hasExistingValue, JsonSerializer serializer) =>
            reader.Value is string text ? new Version(text) : null;

        public override void WriteJson(JsonWriter writer, Version value, JsonSerializer serializer) => writer.WriteValue(value?.ToString());
    }
}
