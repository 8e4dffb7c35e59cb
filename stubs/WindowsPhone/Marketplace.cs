// Stand-in for the phone's Microsoft.Phone.Marketplace licence: this copy is a trial (unpaid). Only a
// test's own call of SetTrialForTests may change that.
namespace Microsoft.Phone.Marketplace
{
    public sealed class LicenseInformation
    {
        private static volatile bool trial = true;

        public bool IsTrial()
        {
            return trial;
        }

        /// <summary>Stand-in only, for tests.</summary>
        public static void SetTrialForTests(bool isTrial)
        {
            trial = isTrial;
        }
    }
}
