/*
 * An immutable log entry holding a time string, a message and the brush to draw it with.
 */
using System.Windows.Media;

namespace TelraRo.App;

public sealed record LogRow(string Time, string Message, Brush Color);
