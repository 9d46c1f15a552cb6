/*
 * Tests check the XML conversion of enumeration, install and uninstall responses between their DTO
 * and model types, and how ConfigMgr detection combines a static override with a registry flag.
 * Each round-trip test parses a fixed document into a model, builds a DTO back from that model,
 * checks the text it writes, and then reads it back through a stream. The detection tests write
 * the handler flag under HKLM. Dispose clears the process-wide override and deletes the handler
 * key, so each test starts with no override and no flag.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Implementation.DTO;
using Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces;
using Xunit;

namespace Tests
{
    public class ConfigMgrTests : RegistryTest
    {
        /// <summary>
        /// One available application, one installed application, one failed store and one error, so
        /// each collection check can use Single(); the time text is expected back unchanged once
        /// the response is serialised again.
        /// </summary>
        private const string Enumeration =
            "<resources time=\"2026-12-18 10:20:30Z\" status=\"Success\">" +
            "<availableApplications><application id=\"a1\" internalId=\"i1\" /></availableApplications>" +
            "<installedApplications><application id=\"a2\" internalId=\"i2\" /></installedApplications>" +
            "<stores><store id=\"s1\" status=\"Failed\" message=\"down\" /></stores>" +
            "<errors><error>e1</error></errors></resources>";

        /// <summary>
        /// IntPtr.Size is 8 only in a 64-bit process, so the flag is written under Wow6432Node
        /// there and directly under SOFTWARE\Obrotro in a 32-bit process.
        /// </summary>
        private static readonly string HandlerKey = IntPtr.Size == 8 ? @"SOFTWARE\Wow6432Node\Obrotro\ConfigMgr" : @"SOFTWARE\Obrotro\ConfigMgr";

        public override void Dispose()
        {
            // The override is static state, so it is cleared before the key is deleted; otherwise
            // a false set in one test would hide the flag in the next.
            ConfigMgrDetection.SetOverrideIsXenAppDTClientHandlerInstalled(null);
            Reg.Delete(Registry.LocalMachine, HandlerKey);
            base.Dispose();
        }

        /// <summary>
        /// Deserialises from a new stream over the written bytes, so the reader starts at position
        /// 0 without rewinding the stream the serialiser left at its end.
        /// </summary>
        private static T ThroughStream<T>(Action<Stream> serialize, Func<Stream, T> deserialize)
        {
            var stream = new MemoryStream();
            serialize(stream);
            return deserialize(new MemoryStream(stream.ToArray()));
        }

        [Fact]
        public void EnumerationResponseRoundTrips()
        {
            EnumerationResponse response = EnumerationResponseDto.Deserialize(Enumeration).ToEnumerationResponse();
            // DateTime equality ignores Kind, so this checks only the clock value 10:20:30 carried
            // by the trailing Z.
            Assert.Equal(new DateTime(2026, 12, 18, 10, 20, 30), response.Time);
            Assert.Equal("i1", response.AvailableApplications.Single().InternalId);
            Assert.Equal("a2", response.InstalledApplications.Single().Id);
            Assert.Equal(StoreStatus.Failed, response.Stores.Single().Status);

            var dto = new EnumerationResponseDto(response);
            string xml = dto.SerializeToUTFLessXml();
            // The root element must come first, so no XML declaration may be written ahead of it.
            Assert.StartsWith("<resources", xml);
            Assert.Contains("time=\"2026-12-18 10:20:30Z\"", xml);
            Assert.Contains("<store id=\"s1\" status=\"Failed\" message=\"down\" />", xml);

            // The second pass checks that time, errors and applications survive the byte form as
            // well as the string form.
            var back = ThroughStream(dto.Serialize, EnumerationResponseDto.Deserialize);
            Assert.Equal(response.Time, back.Time);
            Assert.Equal(new[] { "e1" }, back.Errors);
            Assert.Equal("a1", back.AvailableApplications.Single().Id);
        }

        [Fact]
        public void EnumerationStatusFallsBackToFailedAndTimeToMinValue()
        {
            // A root with no status and no time attribute gives Failed and DateTime.MinValue,
            // while status="Success" in the full document gives Success.
            var dto = EnumerationResponseDto.Deserialize("<resources />");

            Assert.Equal(EnumerationResult.Failed, dto.Status);
            Assert.Equal(DateTime.MinValue, dto.Time);
            Assert.Equal(EnumerationResult.Success, EnumerationResponseDto.Deserialize(Enumeration).Status);
        }

        [Fact]
        public void InstallResponseRoundTrips()
        {
            // Unlike enumeration, each install result is an applications element directly under
            // the root, and the error is the text of an errors element.
            const string xml = "<installResponse time=\"2026-01-02 03:04:05Z\">" +
                "<applications id=\"a1\" internalId=\"i1\" status=\"Failed\" message=\"no space\" /><errors>e1</errors></installResponse>";
            InstallResponse response = InstallResponseDto.Deserialize(xml).ToInstallResponse();
            Assert.Equal(InstallStatus.Failed, response.InstallResults.Single().Status);
            Assert.Equal("no space", response.InstallResults.Single().Message);

            var dto = new InstallResponseDto(response);
            Assert.Contains("<applications id=\"a1\" internalId=\"i1\" status=\"Failed\" message=\"no space\" />", dto.SerializeToUTFLessXml());
            var back = ThroughStream(dto.Serialize, InstallResponseDto.Deserialize);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), back.Time);
            Assert.Equal(new[] { "e1" }, back.Errors);
        }

        [Fact]
        public void UninstallResponseRoundTrips()
        {
            // Here results are nested as application elements inside one applications element,
            // with an empty message and an empty errors element.
            const string xml = "<uninstallResponse time=\"2026-01-02 03:04:05Z\"><applications>" +
                "<application id=\"a1\" internalId=\"i1\" status=\"Success\" message=\"\" /></applications><errors /></uninstallResponse>";
            UninstallResponse response = UninstallResponseDto.Deserialize(xml).ToUninstallResponse();
            Assert.Equal("i1", response.UninstallResults.Single().InternalId);

            var dto = new UninstallResponseDto(response);
            // An empty message is still written as message="" rather than being left out.
            Assert.Contains("<application id=\"a1\" internalId=\"i1\" status=\"Success\" message=\"\" />", dto.SerializeToUTFLessXml());
            var back = ThroughStream(dto.Serialize, UninstallResponseDto.Deserialize);
            Assert.Equal(UninstallStatus.Success, back.UninstallResults.Single().Status);
            Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), back.Time);
        }

        [Fact]
        public void ResponsesWithoutCollectionsSerialiseEmpty()
        {
            // The DTOs are built from default models: enumeration writes an empty
            // availableApplications element, and Assert.Empty fails on null, so InstallResults and
            // Errors must come back as empty collections.
            var xml = new EnumerationResponseDto(new EnumerationResponse()).SerializeToUTFLessXml();

            Assert.Contains("<availableApplications />", xml);
            Assert.Empty(new InstallResponseDto(new InstallResponse()).InstallResults);
            Assert.Empty(new UninstallResponseDto().ToUninstallResponse().Errors);
        }

        [Fact]
        public void DetectionFollowsTheOverrideElseTheHandlerFlag()
        {
            // No override and no key means not installed.
            Assert.False(ConfigMgrDetection.IsConfigMgrClientInstalled());

            Reg.Set(Registry.LocalMachine, HandlerKey, "XenAppDTHandlerInstalled", "True");
            Assert.True(ConfigMgrDetection.IsConfigMgrClientInstalled());

            // An override of false wins over a flag of "True".
            ConfigMgrDetection.SetOverrideIsXenAppDTClientHandlerInstalled(false);
            Assert.False(ConfigMgrDetection.OverrideIsXenAppDTClientHandlerInstalled());
            Assert.False(ConfigMgrDetection.IsConfigMgrClientInstalled());

            // Clearing the override to null makes detection follow the registry flag again.
            ConfigMgrDetection.SetOverrideIsXenAppDTClientHandlerInstalled(null);
            Assert.Null(ConfigMgrDetection.OverrideIsXenAppDTClientHandlerInstalled());
            Assert.True(ConfigMgrDetection.IsConfigMgrClientInstalled());
        }

        [Theory]
        [InlineData("yes")]
        [InlineData(1)]
        public void HandlerFlagOtherThanTrueIsNotInstalled(object flag)
        {
            Reg.Set(Registry.LocalMachine, HandlerKey, "XenAppDTHandlerInstalled", flag);

            Assert.False(ConfigMgrDetection.IsXenAppDTClientHandlerInstalled());
        }
    }
}
