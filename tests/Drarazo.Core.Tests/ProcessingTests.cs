/*
 * Tests for the text-processing pieces that run before and after the translation server.
 * FormatProtector swaps MText control codes for tokens and puts them back, and DimensionAnnotation
 * splits a dimension label into prefix, note and suffix and recomposes it. TextFilter and
 * ContractTranslationDecisionEngine decide which texts go out. ContractTranslationItemMapper
 * follows the order these tests use: decide a unit, protect it, build API payloads with billing
 * ids, then apply the server's items. The last classes check the unchanged-translation test, point
 * pricing, quote estimation and batch limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Drarazo.Core.Models.Contracts;
using Drarazo.Core.Network;
using Drarazo.Core.Processing;
using Xunit;

namespace Drarazo.Core.Tests
{
    public class FormatProtectionTests
    {
        [Fact]
        public void Protect_ThenRestoreAfterTranslation_PutsEveryControlCodeBack()
        {
            const string raw = @"{\fArial;Rated}\P\{Note\}";
            // Protect gives back CleanText with each code replaced by a token, a TokenMap from
            // each token to its code, and the TokenPrefix shared by the tokens.
            var p = FormatProtector.Protect(raw);

            // "{", "\fArial;", "}", "\P", "\{", "\}": escaped braces are one code each.
            Assert.Equal(6, p.TokenMap.Count);
            Assert.Contains("Rated", p.CleanText);
            Assert.Contains("Note", p.CleanText);
            Assert.DoesNotContain("\\", p.CleanText);
            Assert.DoesNotContain("{", p.CleanText);

            // Only the words are changed and every token stays in place, as a translator is
            // expected to leave them.
            string translated = p.CleanText.Replace("Rated", "额定").Replace("Note", "注");
            // Each token is replaced by its code, so the original formatting wraps the translated
            // words.
            Assert.Equal(@"{\fArial;额定}\P\{注\}", FormatProtector.Restore(translated, p.TokenMap, p.TokenPrefix));
            // The mapper restores without a prefix; it is recovered from the keys.
            Assert.Equal(@"{\fArial;额定}\P\{注\}", FormatProtector.Restore(translated, p.TokenMap, null));
        }

        [Theory]
        [InlineData("dropped")]
        [InlineData("repeated")]
        [InlineData("forged")]
        [InlineData("empty")]
        public void Restore_RefusesATranslationWhoseTokensDoNotMatchTheMap(string fault)
        {
            var p = FormatProtector.Protect(@"{\fArial;Rated}");
            string first = p.TokenMap.Keys.First();
            // The four faults: the first token is removed, the first token is added a second time,
            // a token of the same shape that is not in the map is added, or the whole text is
            // empty. Each must throw rather than give partly restored text.
            string text =
                fault == "dropped" ? p.CleanText.Replace(first, string.Empty) :
                fault == "repeated" ? p.CleanText + first :
                fault == "forged" ? p.CleanText + "[[__SS_deadbeef_1__]]" :
                string.Empty;
            Assert.Throws<InvalidOperationException>(() => FormatProtector.Restore(text, p.TokenMap, p.TokenPrefix));
        }

        [Fact]
        public void DimensionAnnotation_SplitsOnlyTheNoteOff()
        {
            // Spaces inside the brackets go to the prefix and suffix, so Text holds only "typ."
            // and the formatting code and "R5" stay in the prefix.
            Assert.True(DimensionAnnotation.TryParse(@"{\fArial;R5 ( typ. )}", out var a));
            Assert.Equal(@"{\fArial;R5 ( ", a.Prefix);
            Assert.Equal("typ.", a.Text);
            Assert.Equal(" )}", a.Suffix);
        }

        [Theory]
        [InlineData(@"R5 %<\AcVar Date>% (typ.)")] // field code
        [InlineData("R5 typ.")]                   // no note
        [InlineData("R5 (a (b))")]                // nested brackets
        [InlineData("R5 (typ.）")]                // closed by the other kind of bracket
        [InlineData("Ø12 (12 mm)")]               // the note is only a measure
        [InlineData("R5 (typ.)}")]                // unbalanced brace
        public void DimensionAnnotation_RejectsLabelsItCannotRecomposeSafely(string raw)
        {
            // For each of these labels TryParse returns false, so the caller has no split to
            // recompose.
            Assert.False(DimensionAnnotation.TryParse(raw, out _));
        }

        [Theory]
        [InlineData("R5 (2 holes)", "2 holes", "2 个孔", "R5 (2 个孔)")]
        [InlineData("R5 (2 holes)", "2 holes", "两个孔", null)]          // number lost
        [InlineData("R5 (5 mm max)", "5 mm max", "最大 5mm", null)]      // "5 mm" is not "5mm"
        [InlineData("R5 (typ.)", "typical", "典型", null)]               // source is not the note
        [InlineData("R5 (typ.)", "typ.", "典型}", null)]                  // translation adds structure
        public void DimensionAnnotation_ComposesOnlyWhenNumbersAndStructureSurvive(string original, string source, string translated, string expected)
        {
            // The translation is accepted only if it fits the original label; on failure the
            // output is null, which the null expected value in the rows checks.
            bool ok = DimensionAnnotation.TryCompose(original, source, translated, out var output);
            // A row with a non-null expected value must succeed, and a null row must fail.
            Assert.Equal(expected != null, ok);
            Assert.Equal(expected, output);
        }
    }

    public class TextFilterTests
    {
        [Theory]
        [InlineData("12.5+3", "zh-CN", "auto", false)]         // pure number
        [InlineData("%%c20H7", "zh-CN", "auto", false)]        // dimension / fit code
        [InlineData("M8x1.25", "en", "auto", false)]           // thread code, any target
        [InlineData(@"{\fArial;}", "zh-CN", "auto", false)]    // formatting only
        [InlineData(@"{\fArial;AB}", "zh-CN", "auto", true)]   // judged as "AB"
        [InlineData("Rated voltage", "zh-CN", "auto", true)]
        [InlineData("技术要求", "zh-CN", "auto", false)]        // already simplified Chinese
        [InlineData("技术要求", "en", "auto", true)]
        [InlineData("技术要求", "zh-TW", "auto", true)]         // converted to traditional
        [InlineData("設計說明", "zh-CN", "auto", true)]         // traditional to simplified
        [InlineData("门", "en", "auto", true)]                  // single Han, foreign target
        [InlineData("三", "en", "auto", false)]                 // single Han numeral
        [InlineData("の", "zh-CN", "ja", true)]                 // single kana, ja -> zh
        public void IsTranslatable_FollowsTheSkipRules(string text, string target, string source, bool expected)
        {
            // The arguments are the text, the target language and the source language; only the
            // kana row gives a source other than auto.
            Assert.Equal(expected, TextFilter.IsTranslatable(text, target, source));
        }
    }

    public class DecisionEngineTests
    {
        [Theory]
        [InlineData(ShouldTranslateDecision.Unknown, "Rated voltage", "zh-CN", ShouldTranslateDecision.Translate, ContractTranslationDecisionEngine.ReasonLocalFilterTranslate)]
        [InlineData(ShouldTranslateDecision.LocalFilterCandidate, "12.5", "zh-CN", ShouldTranslateDecision.KeepOriginal, ContractTranslationDecisionEngine.ReasonLocalFilterKeepOriginal)]
        [InlineData(ShouldTranslateDecision.Unknown, "技术要求", "en", ShouldTranslateDecision.Translate, ContractTranslationDecisionEngine.ReasonLocalFilterTranslate)]
        [InlineData(ShouldTranslateDecision.KeepOriginal, "Rated voltage", "zh-CN", ShouldTranslateDecision.KeepOriginal, ContractTranslationDecisionEngine.ReasonExistingDecision)]
        [InlineData(ShouldTranslateDecision.ContextRequired, "12.5", "zh-CN", ShouldTranslateDecision.ContextRequired, ContractTranslationDecisionEngine.ReasonExistingDecision)]
        public void Apply_DecidesUndecidedUnitsAndKeepsExistingDecisions(ShouldTranslateDecision initial, string text, string target,
            ShouldTranslateDecision expected, string expectedReason)
        {
            var unit = Units.Text("U1", text);
            unit.ShouldTranslate = initial;

            // Evaluate only reports a decision; an existing decision such as KeepOriginal or
            // ContextRequired is kept with ReasonExistingDecision, while Unknown and
            // LocalFilterCandidate are decided by the local filter.
            var evaluated = ContractTranslationDecisionEngine.Evaluate(unit, target, "auto");
            Assert.Equal(initial, unit.ShouldTranslate); // Evaluate leaves the unit alone
            Assert.Equal(expectedReason, evaluated.Reason);

            var applied = ContractTranslationDecisionEngine.Apply(unit, target, "auto");
            // Apply writes the same decision onto the unit, for example "12.5" with target zh-CN
            // becomes KeepOriginal.
            Assert.Equal(expected, unit.ShouldTranslate);
            Assert.Equal(expectedReason, applied.Reason);
            // Assert.Same and Assert.Single together show that the trace holds exactly one
            // decision, and it is the very object Apply returned.
            Assert.Same(applied, Assert.Single(unit.DecisionTrace.Decisions));
            Assert.Equal("U1", unit.DecisionTrace.UnitId);
        }
    }

    public class ItemMapperTests
    {
        /// <summary>
        /// Units go through the decision engine before format protection, as in the real flow;
        /// protection works on the decided unit.
        /// </summary>
        private static TranslationUnit Decided(string id, string text, TranslationUnitType type = TranslationUnitType.SingleText)
        {
            var u = Units.Text(id, text, type: type);
            ContractTranslationDecisionEngine.Apply(u, "zh-CN", "auto");
            ContractTranslationItemMapper.ApplyFormatProtection(u);
            return u;
        }

        [Fact]
        public void ProtectedUnit_GoesOutAsTokensAndComesBackWithItsCodes()
        {
            // The text has three control codes, "{", "\fArial;" and "}", so three tokens are
            // expected, all typed MTextControlCode.
            var unit = Decided("U1", @"{\fArial;Rated voltage}");
            Assert.Equal(ShouldTranslateDecision.Translate, unit.ShouldTranslate);
            Assert.Equal(3, unit.ProtectedTokens.Count);
            Assert.All(unit.ProtectedTokens, t => Assert.Equal(ProtectedTokenType.MTextControlCode, t.Type));

            var payload = Assert.Single(ContractTranslationItemMapper.PrepareApiPayloads(new[] { unit }));
            Assert.Equal("U1", payload.item_id);
            Assert.Equal(unit.ProtectedText, payload.text);
            Assert.DoesNotContain("\\", payload.text);
            // The layout key is required by the mapper; the refusal test below shows a blank one
            // stops payload preparation.
            Assert.Equal("Model", payload.layout_key);
            // The billing id is "bu1_" followed by exactly 64 lowercase hex digits.
            Assert.Matches("^bu1_[0-9a-f]{64}$", payload.billing_unit_id);

            // The fake reply keeps the tokens and swaps only the words, so restoring gives the
            // formatting back around the new text.
            var server = new[] { new TranslatedItemData { item_id = "U1", translated_text = payload.text.Replace("Rated voltage", "额定电压") } };
            ContractTranslationItemMapper.ApplyTranslations(new[] { unit }, server);
            Assert.Equal(ShouldTranslateDecision.Translate, unit.ShouldTranslate);
            Assert.Equal(@"{\fArial;额定电压}", unit.TranslatedText);
        }

        [Theory]
        [InlineData(@"{\fArial;Rated voltage}", "dropTokens", "restore_failed_kept_original")]
        [InlineData(@"{\fArial;Rated voltage}", "echo", "unchanged_translation_kept_original")]
        [InlineData("Rated voltage", "blank", "empty_translation_kept_original")]
        public void UnusableTranslation_KeepsTheOriginal(string source, string reply, string expectedReason)
        {
            var unit = Decided("U1", source);
            // dropTokens sends text without any token, so restoring fails; echo sends the
            // protected text back unchanged; blank sends only spaces.
            string text = reply == "dropTokens" ? "额定电压" : reply == "echo" ? unit.ProtectedText : "  ";
            ContractTranslationItemMapper.ApplyTranslations(new[] { unit }, new[] { new TranslatedItemData { item_id = "U1", translated_text = text } });

            // Each case ends the same way: the unit is set to KeepOriginal with an empty
            // translation, and the last trace reason names the cause.
            Assert.Equal(ShouldTranslateDecision.KeepOriginal, unit.ShouldTranslate);
            Assert.Equal(string.Empty, unit.TranslatedText);
            Assert.Equal(expectedReason, unit.DecisionTrace.Decisions.Last().Reason);
            // A unit kept in the original is not sent again.
            Assert.Empty(ContractTranslationItemMapper.PrepareApiPayloads(new[] { unit }));
        }

        [Fact]
        public void MissingOrDuplicateServerItems_ThrowBeforeAnyUnitChanges()
        {
            var a = Decided("U1", "Rated voltage");
            var b = Decided("U2", "Rated current");
            var onlyA = new[] { new TranslatedItemData { item_id = "U1", translated_text = "额定电压" } };
            // The reply lacks U2, so the call throws; U1 stays untranslated even though its own
            // item was fine, which shows the whole reply is checked before any unit changes.
            Assert.Throws<InvalidOperationException>(() => ContractTranslationItemMapper.ApplyTranslations(new[] { a, b }, onlyA));
            Assert.Equal(string.Empty, a.TranslatedText);

            // Here U1 appears twice while U2 is present, and a duplicate is refused just like a
            // missing item.
            var twice = new[] { onlyA[0], new TranslatedItemData { item_id = "U1", translated_text = "x" }, new TranslatedItemData { item_id = "U2", translated_text = "额定电流" } };
            Assert.Throws<InvalidOperationException>(() => ContractTranslationItemMapper.ApplyTranslations(new[] { a, b }, twice));
            Assert.Equal(string.Empty, a.TranslatedText);
        }

        [Fact]
        public void PrepareApiPayloads_RefusesUnitsWithoutABillingIdentity()
        {
            var noLayout = Decided("U1", "Rated voltage");
            // A layout key of only whitespace counts as missing and stops payload preparation.
            noLayout.Locator.LayoutKey = " ";
            Assert.Throws<InvalidOperationException>(() => ContractTranslationItemMapper.PrepareApiPayloads(new[] { noLayout }));

            // Block-definition text needs drawing, block and handle identity.
            var block = Decided("U2", "Rated voltage", TranslationUnitType.BlockNested);
            Assert.Throws<InvalidOperationException>(() => ContractTranslationItemMapper.PrepareApiPayloads(new[] { block }));
        }

        [Fact]
        public void MergedUnits_ShareOneBillingIdWhateverTheMemberOrder()
        {
            // Member lists are compared as sets: "b,a" and "a, b" both name a and b, whatever the
            // order or spacing, so U_GRP_1 and U_GRP_2 share one billing id, while "a,c" gets its
            // own.
            var a = Decided("U_GRP_1", "Rated voltage", TranslationUnitType.GroupedText);
            a.Metadata["merged_unit_ids"] = "b,a";
            var b = Decided("U_GRP_2", "Rated voltage", TranslationUnitType.GroupedText);
            b.Metadata["merged_unit_ids"] = "a, b";
            var c = Decided("U_GRP_3", "Rated voltage", TranslationUnitType.GroupedText);
            c.Metadata["merged_unit_ids"] = "a,c";

            var payloads = ContractTranslationItemMapper.PrepareApiPayloads(new[] { a, b, c });
            Assert.Equal(payloads[0].billing_unit_id, payloads[1].billing_unit_id);
            Assert.NotEqual(payloads[0].billing_unit_id, payloads[2].billing_unit_id);
            // Three payloads but two billing ids; the shared id is accepted because both members
            // carry the same text.
            Assert.Equal(2, TranslationQuoteEstimator.Estimate(payloads).UniqueBillingUnitCount);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DimensionNote_NumbersAreProtectedAndTheLabelMustRecompose(bool withOverride)
        {
            var unit = Units.Text("D1", "2 holes", type: TranslationUnitType.DimensionText);
            if (withOverride) unit.Metadata["dimension_original_override"] = "R5 (2 holes)";
            // The decision is set directly, without the engine, so only protection and the reply
            // decide the outcome.
            unit.ShouldTranslate = ShouldTranslateDecision.Translate;
            ContractTranslationItemMapper.ApplyFormatProtection(unit);

            // The digit "2" becomes a Placeholder token, and no other "2" is left in the protected
            // text, so the translator cannot alter the number.
            var token = Assert.Single(unit.ProtectedTokens);
            Assert.Equal("2", token.OriginalText);
            Assert.Equal(ProtectedTokenType.Placeholder, token.Type);
            Assert.DoesNotContain("2", unit.ProtectedText.Replace(token.Token, string.Empty));

            // Only "holes" is translated and the token is kept, so restoring gives "2 个孔".
            string reply = unit.ProtectedText.Replace("holes", "个孔");
            ContractTranslationItemMapper.ApplyTranslations(new[] { unit }, new[] { new TranslatedItemData { item_id = "D1", translated_text = reply } });
            if (withOverride)
            {
                // With the full label given by the override, the note is accepted and stored as
                // the note alone, not as the whole label.
                Assert.Equal("2 个孔", unit.TranslatedText);
            }
            else
            {
                // Without the override the same reply is not used, and the unit falls back to its
                // original with the dimension-specific reason.
                Assert.Equal(ShouldTranslateDecision.KeepOriginal, unit.ShouldTranslate);
                Assert.Equal("dimension_annotation_unsafe_kept_original", unit.DecisionTrace.Decisions.Last().Reason);
            }
        }
    }

    public class DeliveryQualityTests
    {
        [Theory]
        [InlineData("Ｍ１２", "m-12", true)]   // width, case and punctuation ignored
        [InlineData("--", "泵", true)]         // nothing comparable on one side
        [InlineData("Pump", "泵", false)]
        [InlineData("\U00020000泵", "\U00020001泵", false)] // supplementary Han compared whole
        public void IsUnchanged_IgnoresOnlyNoise(string source, string translated, bool expected)
        {
            // IsUnchanged is true when the two sides match after width, case and punctuation are
            // set aside, or when one side has nothing comparable; a real change or a different
            // supplementary character gives false.
            Assert.Equal(expected, TranslationDeliveryQuality.IsUnchanged(source, translated));
        }
    }

    public class PricingTests
    {
        [Theory]
        [InlineData(0, 0)]
        [InlineData(101, 2)]       // each tier rounds up
        [InlineData(3000, 30)]     // the first tier's bound is inclusive
        [InlineData(3001, 31)]
        [InlineData(20001, 48)]    // 30 + 17 + 1
        public void PointsForChars_FollowsTheTiers(int chars, int points)
        {
            // Worked values: 101 characters cost 2 points, so a started block costs a whole point;
            // 3000 costs exactly 30, and one more character costs a 31st point.
            Assert.Equal(points, TranslationQuoteEstimator.PointsForChars(chars));
        }

        /// <summary>
        /// The item id is set to the billing id, and the layout defaults to "Model" so that items
        /// pass the attribution check unless a test blanks it.
        /// </summary>
        private static ApiItemPayload Item(string billingId, string text, string layout = "Model")
            => new ApiItemPayload { item_id = billingId, billing_unit_id = billingId, text = text, layout_key = layout };

        [Fact]
        public void Estimate_CountsEachBillingUnitAndEachTextOnce_WithoutMarkersOrSpaces()
        {
            // The two bu1_a items are identical, and all three texts read "Pump station" once the
            // markers are removed.
            var result = TranslationQuoteEstimator.Estimate(new[]
            {
                Item("bu1_a", "[[__SS_ab12_1__]]Pump station[[__SS_ab12_2__]]"),
                Item("bu1_a", "[[__SS_ab12_1__]]Pump station[[__SS_ab12_2__]]"),
                Item("bu1_b", "Pump station"),
            });
            Assert.Equal(3, result.ItemCount);
            Assert.Equal(2, result.UniqueBillingUnitCount);
            Assert.Equal(1, result.UniqueTextCount);
            // "Pump station" without its space is 11 characters, counted once for the one unique
            // text rather than once for each item.
            Assert.Equal(11, result.BillableChars);
            // 11 characters fall in the first tier and round up to 1 point.
            Assert.Equal(1, result.QuotedPoints);
        }

        [Fact]
        public void Estimate_RefusesInconsistentOrUnattributedItems()
        {
            // The same billing id with two different texts is inconsistent, and an empty layout
            // key leaves an item unattributed; both throw.
            Assert.Throws<InvalidOperationException>(() => TranslationQuoteEstimator.Estimate(new[] { Item("bu1_a", "Pump"), Item("bu1_a", "Valve") }));
            Assert.Throws<InvalidOperationException>(() => TranslationQuoteEstimator.Estimate(new[] { Item("bu1_a", "Pump", layout: "") }));
        }

        [Theory]
        [InlineData(100, false)]
        [InlineData(101, true)]
        public void ExceedsFileLimit_AllowsExactlyOneHundred(int files, bool expected)
        {
            // The limit is inclusive: 100 files pass and 101 exceed it.
            Assert.Equal(expected, BatchTranslationLimits.ExceedsFileLimit(files));
        }

        [Theory]
        [InlineData(1_999_000, 1_000, false)]  // reaching the cap exactly is allowed
        [InlineData(1_999_000, 1_001, true)]
        [InlineData(2_000_000, 0, true)]       // at the cap even an empty file stops
        [InlineData(5, 0, false)]
        [InlineData(1, int.MaxValue, true)]      // the sum must not overflow
        public void ShouldStopAddingFiles_KeepsTheBatchUnderTheCharacterCap(int accumulated, int next, bool expected)
        {
            // Worked values: 1,999,000 plus 1,000 reaches the 2,000,000 cap exactly and may be
            // added, plus 1,001 may not, and an empty file is refused once the cap is reached.
            // With 1 plus int.MaxValue the int sum would wrap negative, yet the call must still
            // say stop.
            Assert.Equal(expected, BatchTranslationLimits.ShouldStopAddingFiles(accumulated, next));
        }
    }
}
