/*
 * Process-wide singleton that loads license.xml from the current working directory on first access
 * and validates it. Validation requires the license's ComputerID option to equal the local hash
 * from ComputerId, and the module named by ModuleName to carry a date later than now. Each failed
 * check throws, so the first GetInstance call can throw. GetExpirationText formats the loaded
 * module's date for display.
 */
using System;
using System.IO;

namespace Service.License
{
    public class LicenseManager
    {
        public LicenseObject? License { get; private set; }
        /// <summary>
        /// Computed once per instance at construction, before Initalize runs.
        /// </summary>
        private readonly string ComputerID = ComputerId.GetComputerID();
        private const string ModuleName = "canon_ezdrp";
        public readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);

        private LicenseManager()
        {
        }

        private string LicensePath = "";

        private static LicenseManager? _instance = null;

        public static LicenseManager GetInstance()
        {
            if (_instance == null)
            {
                _instance = new();
                _instance.Initalize();
            }
            return _instance;
        }

        private void Initalize()
        {
            // Resolved against the working directory at first access, not the executable's folder.
            LicensePath = Path.Combine(Directory.GetCurrentDirectory(), "license.xml");
            Validate();
        }

        /// <summary>
        /// Validate the current license
        /// </summary>
        public void Validate()
        {
            LicenseReader reader = new(LicensePath);
            License = reader.GetLicense();

            var cid = this.License.GetOption("ComputerID")?.Value;
            // A missing or empty option fails, and so does a machine whose ID came out empty,
            // since an empty local ID never equals a non-empty option.
            if (string.IsNullOrEmpty(cid) || ComputerID != cid)
            {
                throw new Exception("Invalid cid value");
            }

            ItemModule module = this.License.GetModule(ModuleName) ?? throw new Exception("License module not found");
            // A MinValue date (empty or unparseable) always fails, and a MaxValue date
            // ("Infinity") never does; a real date expires at midnight at the start of that day.
            if (DateTime.Now >= module.DateTime)
            {
                throw new Exception("License for module has been expired");
            }

            ValidateDateTampering();
        }

        private void ValidateDateTampering()
        {
        }

        public string GetExpirationText() {
            var expiration = this.License?.GetModule(ModuleName)?.DateTime;
            // MinValue comes from an empty or unparseable Date and is reported as expired, while a
            // real past date falls through to the last branch.
            if (expiration == null || expiration == DateTime.MinValue) {
                return "License for module "+ModuleName+" has been expired";
            }
            else if(expiration == DateTime.MaxValue) {
                return "License for module "+ModuleName+" is unlimited";
            }
            else {
                // The "d" format prints the short date pattern of the current culture.
                return "License for module "+ModuleName+" is valid till " + expiration.Value.ToString("d");
            }
        }
    }
}
