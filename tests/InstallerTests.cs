/*
 * Checks that InstallerArguments picks the product from --Product and otherwise falls back to the
 * single product.
 */
using System;
using AssemblySuite.Elevator.Common;
using AssemblySuite.Installer;
using Xunit;

namespace AssemblySuite.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void Product_ComesFromTheProductOption_ElseAssemblySuite()
        {
            Assert.Equal(RalvoviaProduct.AssemblySuite, new InstallerArguments(new[] { "--Silent", "--Product", "assemblysuite" }).Product);
            // An unknown product name still gives the default instead of failing.
            Assert.Equal(RalvoviaProduct.AssemblySuite, new InstallerArguments(new[] { "--Product", "Unknown" }).Product);
            Assert.Equal(RalvoviaProduct.AssemblySuite, new InstallerArguments(Array.Empty<string>()).Product);
        }
    }
}
