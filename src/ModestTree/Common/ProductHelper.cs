/*
 * Reports whether an installed product is flagged as part of a suite by reading a machine-wide
 * Windows registry value under a per-product key. Products without a registry name are logged and
 * treated as not being suite products.
 */
namespace ModestTree.Common {
    using Microsoft.Win32;
    using ModestTree.Util;

    public static class ProductHelper {
        private static string GetRegistryProductName(MelleVoProduct product) {
            switch (product) {
                case MelleVoProduct.XplorerEditor:
                    return "XplorerCreator";
                case MelleVoProduct.XplorerPlayer:
                    return "XplorerPlayer";
            }

            return string.Empty;
        }

        public static bool IsSuiteProduct(MelleVoProduct product) {
            var registryProductName = GetRegistryProductName(product);
            if (string.IsNullOrEmpty(registryProductName)) {
                Log.Warn("Product name is unknown and cannot determine if it is a suite product");
                return false;
            }

            // Only a boxed int that is non-zero counts as true; a missing value, a zero, or a
            // value of any other type gives false.
            return WindowsUtil.GetRegistryValue("HKLM", @"SOFTWARE\Modest Tree\" + registryProductName, "IsSuiteProduct") is int value && value != 0;
        }
    }
}
