/*
 * Tests for the file-backed LocalGlossaryManager and LocalTaskRecoveryManager, each working in a
 * TempDir. Persistence is proved by opening a second manager on the same path and reading back
 * what the first saved. The glossary tests cover key normalization, lookup by domain and source
 * language, editing, disabling, a damaged file, and the shared-file reader reached by reflection.
 * The journal tests follow a job from pending through job id and commit receipt to removal. They
 * also check that conflicting repeats are refused, that an unreadable file is left untouched, and
 * that old account ids are scrubbed when the file is loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;
using Xunit;

namespace Drarazo.Core.Tests
{
    public class GlossaryTests
    {
        [Fact]
        public void AddLookupAndEdit_AreSavedToTheGlossaryFile()
        {
            using (var dir = new TempDir())
            {
                string path = dir.File("local_glossary.json");
                // AddEntry returns a result whose Success tells whether a new entry was stored.
                var g = new LocalGlossaryManager(path);
                Assert.True(g.AddEntry("Pump", "泵", "en", "zh-CN", "Mechanical").Success);
                Assert.True(g.AddEntry("Valve", "阀", "en", "zh-CN", null).Success); // general domain
                // The key is normalized: language aliases, case and spaces do not make a new entry.
                Assert.False(g.AddEntry(" Pump ", "水泵", "EN", "zh", "mechanical").Success);

                string hit;
                // The lowercase target "zh-cn" still matches, because lookups use the normalized
                // key.
                Assert.True(g.TryLookup("Pump", "en", "zh-cn", "mechanical", out hit));
                Assert.Equal("泵", hit);
                Assert.True(g.TryLookup("Valve", "en", "zh-CN", "piping", out hit)); // falls back to general
                Assert.Equal("阀", hit);
                Assert.True(g.TryLookup("Pump", "auto", "zh-CN", "mechanical", out hit)); // any source language
                // There is no Pump entry in electrical and none in general, so the fallback finds
                // nothing either.
                Assert.False(g.TryLookup("Pump", "en", "zh-CN", "electrical", out _));

                // BuildKey takes source language, target language, domain and text; UpdateEntry
                // finds the entry by that key and replaces its translation.
                string key = LocalGlossaryManager.BuildKey("en", "zh-CN", "mechanical", "Pump");
                Assert.True(g.UpdateEntry(key, new LocalGlossaryEntry("Pump", "离心泵", "en", "zh-CN", "mechanical")).Success);
                // A null domain builds the key of the general entry that Valve was stored under.
                Assert.True(g.SetEntryEnabled(LocalGlossaryManager.BuildKey("en", "zh-CN", null, "Valve"), false).Success);
                Assert.False(g.TryLookup("Valve", "en", "zh-CN", "general", out _));

                // A new manager on the same file sees every change.
                var reopened = new LocalGlossaryManager(path);
                // The count is 2 although Valve is disabled, so disabled entries are still counted
                // and saved.
                Assert.Equal(2, reopened.GetEntryCount());
                Assert.True(reopened.TryLookup("Pump", "en", "zh-CN", "mechanical", out hit));
                Assert.Equal("离心泵", hit);
                Assert.False(reopened.TryLookup("Valve", "en", "zh-CN", "general", out _));
            }
        }

        [Fact]
        public void AHandEditedFileWithANullItem_LoadsEveryOtherEntry()
        {
            using (var dir = new TempDir())
            {
                string path = dir.File("g.json");
                // The null element in the middle of the array is skipped, and both entries around
                // it load.
                File.WriteAllText(path, "[{\"SourceText\":\"Pump\",\"TranslatedText\":\"泵\",\"SourceLang\":\"en\",\"TargetLang\":\"zh-CN\",\"Domain\":\"general\",\"IsEnabled\":true}," +
                    "null,{\"SourceText\":\"Valve\",\"TranslatedText\":\"阀\",\"SourceLang\":\"en\",\"TargetLang\":\"zh-CN\",\"Domain\":\"general\",\"IsEnabled\":true}]");
                Assert.Equal(2, new LocalGlossaryManager(path).GetEntryCount());
            }
        }

        [Fact]
        public void AutoSourceLookup_WithTwoSourceLanguages_IsAmbiguousAndMisses()
        {
            using (var dir = new TempDir())
            {
                var g = new LocalGlossaryManager(dir.File("g.json"));
                g.AddEntry("Pumpe", "泵", "de", "zh-CN", "general");
                g.AddEntry("Pumpe", "抽水机", "nl", "zh-CN", "general");
                // With "auto" the source could be de or nl, so the lookup misses rather than pick
                // one.
                Assert.False(g.TryLookup("Pumpe", "auto", "zh-CN", "general", out _));
                Assert.True(g.TryLookup("Pumpe", "nl", "zh-CN", "general", out var hit));
                Assert.Equal("抽水机", hit);
            }
        }

        /// <summary>
        /// The enterprise shared glossary is reached only through DPAPI-encrypted enterprise
        /// settings, which need Windows; the file rules are exercised through the private reader.
        /// </summary>
        [Theory]
        [InlineData("[{\"SourceText\":\"Pump\",\"TranslatedText\":\"共享泵\",\"SourceLang\":\"en\",\"TargetLang\":\"zh-cn\",\"Domain\":\"general\",\"IsEnabled\":true}]", "共享泵")]
        [InlineData("{\"SourceText\":\"Pump\"}", null)] // not an array
        [InlineData("[{\"SourceText\":\"Pump\",\"TranslatedText\":\"a\",\"SourceLang\":\"en\",\"TargetLang\":\"zh-cn\",\"Domain\":\"general\"},{\"SourceText\":\"pump\",\"TranslatedText\":\"b\",\"SourceLang\":\"en\",\"TargetLang\":\"zh-cn\",\"Domain\":\"general\"}]", null)] // duplicate
        [InlineData(null, null)] // file missing
        public void SharedGlossaryFile_IsReadOnlyWhenWellFormed(string json, string expected)
        {
            using (var dir = new TempDir())
            {
                string shared = dir.File("shared.json");
                // For the missing-file row nothing is written, so the path does not exist.
                if (json != null) File.WriteAllText(shared, json);
                var g = new LocalGlossaryManager(dir.File("local.json"));
                // The private method is found by name, so renaming it breaks this test; the last
                // element of args receives the out value.
                var read = typeof(LocalGlossaryManager).GetMethod("TrySharedLookupAtPath", BindingFlags.NonPublic | BindingFlags.Instance);
                var args = new object[] { shared, "Pump", "en", "zh-CN", "general", null };

                if (expected == null)
                {
                    // Reflection wraps the method's exception, so the inner IOException shows that
                    // a non-array file, a duplicate such as "Pump" and "pump", and a missing file
                    // are all errors rather than misses.
                    var ex = Assert.Throws<TargetInvocationException>(() => read.Invoke(g, args));
                    Assert.IsType<IOException>(ex.InnerException);
                    return;
                }
                Assert.True((bool)read.Invoke(g, args));
                Assert.Equal(expected, args[5]);
            }
        }
    }

    public class TaskRecoveryTests
    {
        [Fact]
        public void Journal_RoundTripFromPendingToCommitReceiptAndRemoval()
        {
            using (var dir = new TempDir())
            {
                var m = new LocalTaskRecoveryManager(dir.File("task_recovery.json"));
                // The account id "acct" is passed here, but the reader below finds it null.
                m.RecordPending("translation", "Q1", "K1", "FP1", "acct", 3, 10);
                m.RecordJobId("K1", "JOB1", "translated");
                // The applied item ids are given as U2, U1 and read back sorted as U1, U2.
                var receipt = m.RecordCommitReceipt("JOB1", "C1", 2, "FP2", new[] { "U2", "U1" });

                // A second manager reads what the first one saved.
                var reader = new LocalTaskRecoveryManager(m.StoragePath);
                var pending = Assert.Single(reader.GetPendingCommitReceipts());
                Assert.Equal("K1", pending.IdempotencyKey);
                Assert.Equal("JOB1", pending.JobId);
                Assert.Equal("C1", pending.CommitReceiptId);
                Assert.Equal(2, pending.AppliedItemCount);
                Assert.Equal(new[] { "U1", "U2" }, pending.CommitAppliedItemIds);
                Assert.Equal("commit_pending", pending.Status);
                Assert.Null(pending.AccountId);

                // Retrying the same receipt resends the first receipt id.
                Assert.Equal("C1", m.RecordCommitReceipt("JOB1", "C-retry", 2, "FP2", new[] { "U1", "U2" }).CommitReceiptId);

                // "job1" is not the key K1, so the record is found through its job id, with case
                // ignored; removal done by one manager is seen by the other.
                Assert.True(reader.TryRemove("job1"));
                Assert.Empty(m.GetPendingCommitReceipts());
                Assert.Null(m.Find("K1"));
            }
        }

        [Fact]
        public void ConflictingRepeats_AreRefusedAndTheRecordKept()
        {
            using (var dir = new TempDir())
            {
                var m = new LocalTaskRecoveryManager(dir.File("task_recovery.json"));
                m.RecordPending("translation", "Q1", "K1", "FP1", null, 3, 0);
                m.RecordPending("translation", "Q2", "K2", "FP1", null, 1, 0);
                // Reusing K1 with another quote is refused, and so is "k1" with a different item
                // count, so the key's case does not make it a new record.
                Assert.Throws<InvalidOperationException>(() => m.RecordPending("translation", "Q-other", "K1", "FP1", null, 3, 0));
                Assert.Throws<InvalidOperationException>(() => m.RecordPending("translation", "Q1", "k1", "FP1", null, 4, 0));

                m.RecordJobId("K1", "JOB1", "translated");
                Assert.Throws<InvalidOperationException>(() => m.RecordJobId("K1", "JOB9", "translated"));
                // A job id may be bound to only one key, and "job1" matches JOB1 with case
                // ignored.
                Assert.Throws<InvalidOperationException>(() => m.RecordJobId("K2", "job1", "translated")); // job already bound to K1

                m.RecordCommitReceipt("JOB1", "C1", 2, "FP2");
                // The same receipt id with a different applied count conflicts with the stored
                // receipt.
                Assert.Throws<InvalidOperationException>(() => m.RecordCommitReceipt("JOB1", "C1", 3, "FP2"));

                // After every refused call the first values are still in place, and K2 never got a
                // job.
                var kept = m.Find("K1");
                Assert.Equal("Q1", kept.QuoteId);
                Assert.Equal(3, kept.ItemCount);
                Assert.Equal("JOB1", kept.JobId);
                Assert.Equal(2, kept.AppliedItemCount);
                Assert.Null(m.Find("K2").JobId);
            }
        }

        [Fact]
        public void UnreadableJournal_BlocksNewJobsAndIsNotOverwritten()
        {
            using (var dir = new TempDir())
            {
                string path = dir.File("task_recovery.json");
                // A file of only spaces cannot be parsed, so RecordPending throws IOException and
                // TryRemove returns false.
                File.WriteAllText(path, "   ");
                var m = new LocalTaskRecoveryManager(path);
                Assert.Throws<IOException>(() => m.RecordPending("translation", "Q1", "K1", "FP1"));
                Assert.False(m.TryRemove("K1"));
                // The unreadable file is left byte for byte as it was instead of being replaced.
                Assert.Equal("   ", File.ReadAllText(path));
            }
        }

        [Fact]
        public void LegacyAccountIds_AreScrubbedFromTheFileOnLoad()
        {
            using (var dir = new TempDir())
            {
                string path = dir.File("task_recovery.json");
                // An older record that carries an AccountId value is cleared on load, the
                // LegacySensitiveValuesCleared flag is set, and the file is rewritten without the
                // value.
                File.WriteAllText(path, "[{\"IdempotencyKey\":\"K1\",\"AccountId\":\"secret-bearer\",\"Status\":\"pending\"}]");
                var m = new LocalTaskRecoveryManager(path);
                Assert.Null(Assert.Single(m.LoadAll()).AccountId);
                Assert.True(m.LegacySensitiveValuesCleared);
                Assert.DoesNotContain("secret-bearer", File.ReadAllText(path));
            }
        }
    }
}
