using System.Text.Json.Serialization;
namespace TORLARIA.Core.MidiX.Engine;

[JsonSerializable(typeof(MidiLoadMetrics))]
internal partial class MidiLoadMetricsJsonContext : JsonSerializerContext;
