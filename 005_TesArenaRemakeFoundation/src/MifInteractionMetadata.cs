using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

public sealed class MifInteractionMetadata
{
}
