// The types both programs share (the SQL Server plumbing, the bus and token data contracts) are
// declared in the namespaces of the SQLelements parts that name them (see src/Shared); the
// CoreServices files find them through these.
global using Melretro.SQLelements.Common;
global using Melretro.SQLelements.Common.Extensions;
global using Melretro.SQLelements.Common.Helpers;
global using Melretro.SQLelements.Common.Rest;
global using Melretro.SQLelements.Common.SqlServer;
global using Melretro.SQLelements.Core.Enums;
global using Melretro.SQLelements.Core.CommonLayer;
global using Melretro.SQLelements.Core.Repository;
global using Melretro.SQLelements.Core.Services.ServiceProcess;
global using Melretro.SQLelements.Service.Security;
