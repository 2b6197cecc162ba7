using System;
using System.Collections.Generic;
using System.IO;
using RENRILIO.FENDABEX.HypervProxy;
using RENRILIO.FENDABEX.WMI.Virtualization;
using RENRILIO.FENDABEX.XML.Serialization;
using Xunit;
using Xunit.Abstractions;

namespace WinClusterSvc.Tests
{
    public class ObjHypervProxyBrowseTests : IDisposable
    {
        private const string VM1 = "6A1F3C52-9B7D-4E20-8C41-0D2E5F7A1B01", VM2 = "7B2E4D63-0C8E-4F31-9D52-1E3F6A8B2C02", VM3 = "8C3F5E74-1D9F-4A42-8E63-2F4A7B9C3D03";
        private readonly Repository repository = new Repository();
        private readonly ObjHypervProxy proxy = new ObjHypervProxy();
        private readonly string log;
        private readonly ITestOutputHelper output;

        public ObjHypervProxyBrowseTests(ITestOutputHelper output)
        {
            this.output = output;
            log = Path.Combine(repository.Folder, "proxy.log");
            ConfigData.ConfigInit();
            ConfigData.SetWMIStringlocale();
        }

        public void Dispose()
        {
            repository.Dispose();
        }

        private static string Vms(params string[] nameGuidOwner)
        {
            List<HypervVm> vms = new List<HypervVm>();
            for (int i = 0; i < nameGuidOwner.Length; i += 3)
                vms.Add(new HypervVm { VmName = nameGuidOwner[i], VmGuidName = nameGuidOwner[i + 1], OwnerNodeName = nameGuidOwner[i + 2] });
            return XMLSerialization.SerializeHypervVMList(vms);
        }

        private void Show(string what, bool ret, params string[] outs)
        {
            output.WriteLine("==== " + what + " -> " + ret);
            foreach (string o in outs) output.WriteLine(o);
        }

        [Fact]
        public void Explore()
        {
            string x, y;
            Show("GetObjInfo", true, proxy.GetObjInfo());
            Show("GetClusterVMs", proxy.GetClusterVMs("CLUSTER1", "", true, VmBrowseType.ShowAll, "", out x, log, true, false), x);
            foreach (VmBrowseType t in Enum.GetValues(typeof(VmBrowseType)))
                Show("GetProxyVmsForBrowse " + t, proxy.GetProxyVmsForBrowse("CLUSTER1", t, log, out x, true), x);
            Show("GetTargetVMsForRCT NODE1", proxy.GetTargetVMsForRCT("NODE1", true, VmBrowseType.ShowAll, Vms("VM1", VM1, "NODE1"), out x, log, true, false, out y), x, y);
            Show("GetWMINameSpace", true, proxy.GetWMINameSpace("NODE1"));
            Show("GetTargetVMsForRCT CLUSTER1", proxy.GetTargetVMsForRCT("CLUSTER1", true, VmBrowseType.ShowAll, "", out x, log, true, false, out y), x, y);
            Show("GetWMINameSpace", true, proxy.GetWMINameSpace("NODE1"));
            Show("PrepareVmsForBackup", proxy.PrepareVmsForBackup("CLUSTER1", "", true, log, out x, true, false), x);
            Show("SetIncrementalFlagForCluster", proxy.SetIncrementalFlagForCluster(Vms("VM1", VM1, "NODE1"), out x, true, log, true), x);
            Show("GetIncrementalFlagForCluster", proxy.GetIncrementalFlagForCluster(Vms("VM1", VM1, "NODE1"), out x, log, true), x);
            Show("ResetIncrementalFlag", proxy.ResetIncrementalFlag(Vms("VM1", VM1, "NODE1"), log, out x, true), x);
            Show("CheckifClientinstalled", proxy.CheckifClientinstalled("NODE1", log, true));
            Show("CheckifClientinstalled NODE2", proxy.CheckifClientinstalled("NODE2", log, true));
            Show("ChangeCSVOwnership", proxy.ChangeCSVOwnership("NODE2", log, "Cluster Disk 1", true));
            Show("GetDefaultRestorePath", proxy.GetDefaultRestorePath(Vms("VM1", VM1, "NODE1"), out x), x);
            output.WriteLine(File.Exists(log) ? File.ReadAllText(log).Substring(0, 0) : "no log");
        }
    }
}
