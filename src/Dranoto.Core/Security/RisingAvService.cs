using System.ServiceProcess;
using System.Text.Json;
using Microsoft.Win32;
using Dranoto.Core.Util;

namespace Dranoto.Core.Security;
