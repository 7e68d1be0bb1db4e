// Namespaces the files import that hold no type of this program or its libraries: each is
// declared here so that the imports resolve.
namespace Melretro.SQLelements.Common.Logging { }
namespace Melretro.SQLelements.Common.SerializableObjects { }
namespace Melretro.SQLelements.Core.CommonLayer.Exceptions { }
namespace Melretro.SQLelements.Core.Security { }
namespace Melretro.SQLelements.Core.Services.Collectors.Disk { }
namespace Melretro.SQLelements.Core.Services.Collectors.OSInfo { }
namespace Melretro.SQLelements.Core.Services.Collectors.SQLServer { }
namespace Melretro.SQLelements.Core.Services.Jobs.Availability { }
namespace Melretro.SQLelements.Service.Helpers { }
namespace Melretro.SQLelements.Service.Web.Extensions { }
