/*
 * Lists the pages the app can show.
 */
using Fenmelia.Core;

namespace Fenmelia.App;

public enum PageKind { Dashboard, Rename, Settings }
