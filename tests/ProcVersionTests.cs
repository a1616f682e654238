/*
 * Checks how the process-version service picks the next version number for a definition and
 * whether a given version exists.
 */
using Kingdee.BOS.App;
using Kingdee.BOS.IBPM.Contracts;
using Xunit;

namespace Kingdee.BOS.IBPM.Tests
{
    public class ProcVersionTests
    {
        [Fact]
        public void NextVersionFillsTheFirstGapAndExistenceIsChecked()
        {
            Context ctx = TestHost.NewDataCenter();
            IProcVersionService service = ServiceHelper.GetService<IProcVersionService>();
            // With no version rows for P1, the first version is 0001.
            Assert.Equal("0001", service.GetVersion(ctx, "P1"));

            // Versions 0001 and 0003 exist, so the lowest unused number, 0002, comes next rather
            // than 0004.
            TestHost.Exec(ctx, "INSERT INTO T_IBPM_PROCVERSION(FPROCVERID,FPROCDEFID,FVERSION) VALUES('V1','P1','0001'),('V3','P1','0003')");
            Assert.Equal("0002", service.GetVersion(ctx, "P1"));
            Assert.True(service.IsExistVersion(ctx, "P1", "0003"));
            Assert.False(service.IsExistVersion(ctx, "P1", "0002"));
        }
    }
}
