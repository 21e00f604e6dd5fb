using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.EocV2;
using CyleNia.TIProGUI.IdeaSurfV2;
using CyleNia.TIProGUI.SymbolPlus;
using Xunit;

namespace CyleNia.Tests.Alerts
{
    public class AlertsTests
    {
        // The %R reading: a value past the high end is pinned there and counts as bullish.
        [Fact]
        public void PositionInRangeMarkPinsAValueBeyondTheHighEnd()
        {
            RangeMark mark = PositionInRange.Mark(130);
            Assert.True(mark.HasValue);
            Assert.Equal(1.0, mark.Position);
            Assert.True(mark.BeyondHigh);
            Assert.Equal(RangeZone.Bull, mark.Zone);
        }

        // The classic bar grows from the middle toward the low end, faint close to the middle.
        [Fact]
        public void PositionInRangeClassicBarGrowsTowardTheLowEnd()
        {
            ClassicBar bar = PositionInRange.Classic(45);
            Assert.Equal(RangeSide.Low, bar.Side);
            Assert.False(bar.Solid);
            Assert.Equal(0.1, bar.Fraction, 6);
            Assert.Equal(0x33, bar.Alpha);
        }

        // End of Candle stays locked unless the connection proves the entitlement.
        [Fact]
        public void EndOfCandleIsLockedWithoutTheEntitlement()
        {
            Assert.Equal(EocAccess.NoConnection, EocAccessRules.Evaluate(false, new Dictionary<string, bool> { { "rbi_gbi", true } }));
            Assert.Equal(EocAccess.NoPermission, EocAccessRules.Evaluate(true, new Dictionary<string, bool>()));
            Assert.Equal(EocAccess.Allowed, EocAccessRules.Evaluate(true, new Dictionary<string, bool> { { "rbi_gbi", true } }));
        }

        // Symbol+ turned off and saved over a description that held it on loads back off.
        [Fact]
        public void SymbolPlusTurnedOffLoadsBackOff()
        {
            System.Xml.XmlDocument document = new System.Xml.XmlDocument();
            document.LoadXml("<WINDOW />");
            new SymbolPlusSettings { Layout = SymbolPlusLayout.SymbolLogo }.Save(document.DocumentElement);
            new SymbolPlusSettings { Layout = SymbolPlusLayout.Off }.Save(document.DocumentElement);
            Assert.False(SymbolPlusSettings.Load(document.DocumentElement).IsOn);
        }

        // Two holds at once: releasing one leaves surfing still; stopping clears the touch hold.
        [Fact]
        public void SurfingRunsOnlyWhenNoHoldRemains()
        {
            DateTime now = new DateTime(2026, 12, 14, 10, 0, 0);
            SurfPacer pacer = new SurfPacer();
            pacer.Start(now);
            Assert.True(pacer.Hold(SurfHold.Lookup));
            Assert.False(pacer.Hold(SurfHold.Touched));
            pacer.Release(SurfHold.Lookup, now);
            Assert.False(pacer.IsRunning);
            pacer.Stop();
            Assert.Equal(SurfHold.None, pacer.Holds);
        }

        // Looking back holds surfing; Play then surfs on from the live plan, so surfing runs again.
        [Fact]
        public void PlayAfterLookingBackSurfsOn()
        {
            DateTime now = new DateTime(2026, 12, 14, 10, 0, 0);
            ISurfSource gappers = new TopListSource("AAA", "BBB", "CCC");
            IdeaSurfer surfer = new IdeaSurfer
            {
                UseTimer = false, Now = () => now, LoadState = () => "", SaveState = text => { },
                FindSources = () => new[] { gappers }, PointerOnStock = () => false,
                LookingUpSymbol = () => false, Send = pick => { },
            };
            surfer.Play();
            surfer.Next();
            surfer.Back();
            Assert.True(surfer.Holds.HasFlag(SurfHold.Review));
            surfer.Play();
            Assert.True(surfer.IsRunning);
            Assert.True(surfer.ShowsPause);
        }

        /// <summary>A top list window with its symbols best first.</summary>
        private sealed class TopListSource : ISurfSource
        {
            private readonly string[] _symbols;
            public TopListSource(params string[] symbols) { _symbols = symbols; }
            public string Key { get { return "Gappers"; } }
            public string Title { get { return "Gappers"; } }
            public string Kind { get { return "Top List"; } }
            public Form Window { get { return null; } }
            public object Identity { get { return this; } }
            public bool IsShowing { get { return true; } }
            public IReadOnlyList<SurfPick> Top(int count)
            {
                return _symbols.Take(count).Select((symbol, rank) => new SurfPick { Symbol = symbol, Source = this, Rank = rank }).ToList();
            }
            public void Show(SurfPick pick) { }
            public void Clear() { }
        }
    }
}
