/*
 * These tests cover the shared DataManager.Instance settings object: that values survive Save and
 * Dispose, that Reset restores defaults, and that settings round-trip through XML and through a
 * Hashtable. Each test starts and ends with Reset, so no test depends on values another one left
 * behind.
 */
using System.Collections;
using Xunit;

namespace NAudio.Telvotec.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedValuesComeBackAfterDisposeAndResetRestoresDefaults()
        {
            // Reset first so that DataModified and every asserted value start from the defaults,
            // whatever an earlier test saved.
            NAudio.DataManager.Instance.Reset();
            NAudio.DataManager.Instance.SettingVoiceGender = "Male";
            NAudio.DataManager.Instance.SettingLowPassFilterCutoffFrequency = 3400;
            NAudio.DataManager.Instance.SettingCompressorThreshold = -20.5;
            Assert.True(NAudio.DataManager.Instance.DataModified);
            NAudio.DataManager.Instance.Save();
            NAudio.DataManager.Instance.Dispose();

            // After Dispose, Instance is read again and must report the saved values, so they are
            // persisted and reloaded rather than kept only in memory.
            Assert.Equal("Male", NAudio.DataManager.Instance.SettingVoiceGender);
            Assert.Equal(3400, NAudio.DataManager.Instance.SettingLowPassFilterCutoffFrequency);
            Assert.Equal(-20.5, NAudio.DataManager.Instance.SettingCompressorThreshold);
            Assert.False(NAudio.DataManager.Instance.DataModified);

            NAudio.DataManager.Instance.Reset();
            // These are the defaults Reset restores. The default encoding format is -1.
            Assert.Equal("Female", NAudio.DataManager.Instance.SettingVoiceGender);
            Assert.Equal(7000, NAudio.DataManager.Instance.SettingLowPassFilterCutoffFrequency);
            Assert.Equal(-1, NAudio.DataManager.Instance.SettingVoiceEncodingFormat);
        }

        [Fact]
        public void XmlAndHashtableCarryTheValues()
        {
            NAudio.DataManager settings = NAudio.DataManager.Instance;
            settings.Reset();
            settings.SettingFadeIn = 45;
            settings.SettingTrimEnabled = false;
            settings.SettingMicrophoneSelected = "Mic 2";
            string xml = TestAudio.WriteXml(settings, "NAudio");
            // Reset sets FadeIn back to its default of 30 (checked next), so the 45 seen after
            // ReadXml can only have come from the XML.
            settings.Reset();
            Assert.Equal(30, settings.SettingFadeIn);

            TestAudio.ReadXml(settings, xml);
            Assert.Equal(45, settings.SettingFadeIn);
            Assert.False(settings.SettingTrimEnabled);
            Assert.Equal("Mic 2", settings.SettingMicrophoneSelected);

            // JSON hands numbers over as double
            settings.FromHashtable(new Hashtable { { "FadeOut", 12.0 }, { "CompressRatio", 4.0 }, { "VoiceGender", "Male" } });
            // The Hashtable keys need not match the property names: "CompressRatio" sets
            // SettingCompressorRatio. The double 12.0 is stored in the integer FadeOut.
            Assert.Equal(12, settings.SettingFadeOut);
            Assert.Equal(4.0, settings.SettingCompressorRatio);
            Assert.Equal("Male", settings.SettingVoiceGender);
            Assert.Equal(12, settings.ToHashtable()["FadeOut"]);
            // Leaves the shared singleton at its defaults for the tests that follow.
            settings.Reset();
        }
    }
}
