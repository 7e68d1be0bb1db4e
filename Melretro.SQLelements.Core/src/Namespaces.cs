// Namespaces the files import that hold no type of this library: each is declared here so that
// the imports resolve.
namespace Melretro.SQLelements.Common.Settings { }
namespace Melretro.SQLelements.Common.Types { }
namespace Melretro.SQLelements.Core.DataLayer { }
namespace Melretro.SQLelements.Core.Local { }
namespace Melretro.SQLelements.Core.Repository.Cache { }
namespace Melretro.SQLelements.Core.Repository.DAL { }
namespace Melretro.SQLelements.Core.Services.Ctrl { }
namespace Melretro.SQLelements.Repository { }
namespace Melretro.License4Net { }
namespace System.Ext { }
