/*
 * Parses encoded price data into lists of structs. StandardCandleData splits a string on ';' into
 * candles, and each candle on ':' into open, high, low, close and volume, dropping any candle that
 * fails to parse. VolumeBlockCandleData splits on ';' into blocks of high, low, start and end,
 * accepts two field layouts, and throws on a block with no times. Both list-filling methods clear
 * their list first, so the exposed list holds only the last decoded string.
 */
using System.Collections.Generic;
using System;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public class StandardCandleData
    {
        public List<SingleCandle> CandleArray
        {
            get { return _sCandle; }
        }

        public StandardCandleData(string encoded)
        {
        }

        public struct SingleCandle
        {
            public double open;
            public double high;
            public double low;
            public double close;
            public long volume;
        }

        private List<SingleCandle> _sCandle = new List<SingleCandle>();

        public bool Decode(string encoded, ref SingleCandle candle)
        {
            // These are passed as the parse defaults, and a candle is rejected if any parsed field
            // equals one of them. A real price of Double.Epsilon or a volume of Int32.MinValue is
            // rejected as well.
            int badVolume = Int32.MinValue;
            double badPrice = Double.Epsilon;
            var valueArray = encoded.Split(':');
            // Exactly five fields are required, e.g. "10:12:9:11:500". An input like "10:12:9:11"
            // returns false before anything is parsed, leaving the candle untouched.
            if (valueArray.Length != 5) return false;

            candle.open = MiscSupport.strtodDefault(valueArray[0], badPrice);
            candle.high = MiscSupport.strtodDefault(valueArray[1], badPrice);
            candle.low = MiscSupport.strtodDefault(valueArray[2], badPrice);
            candle.close = MiscSupport.strtodDefault(valueArray[3], badPrice);
            candle.volume = MiscSupport.strtollDefault(valueArray[4],badVolume);

            return !(candle.open == badPrice
                     || candle.high == badPrice
                     || candle.low == badPrice
                     || candle.close == badPrice
                     || candle.volume == badVolume);
        }

        public void Decode(string encoded)
        {
            _sCandle.Clear();
            // An empty string yields an empty list. Otherwise each ';' piece is decoded on its
            // own, and failing pieces are skipped without error, such as the empty piece after a
            // trailing ';'.
            if (encoded == "") return;

            var listOfCandles = encoded.Split(';');
            foreach (var candle in listOfCandles)
            {
                SingleCandle scandle = new SingleCandle();
                if (Decode(candle, ref scandle))
                {
                    _sCandle.Add(scandle);
                }
            }
        }
    }

    public class VolumeBlockCandleData
    {
        public List<VolumeBlock> VolumeBlocks
        {
            get { return _vBlocks; }
        }

        public struct VolumeBlock
        {
            public double high;
            public double low;

            public DateTime start;
            public DateTime end;
        }

        private List<VolumeBlock> _vBlocks = new List<VolumeBlock>();

        public VolumeBlockCandleData(string encoded)
        {
        }

        VolumeBlock Decode(string encoded)
        {
            var valueArray = encoded.Split(':');
            VolumeBlock vblock = new VolumeBlock();
            // Four fields map in order, while seven fields take high, low, start and end from
            // positions 1, 3, 5 and 6. Any other count leaves both times at default, which the
            // check below turns into an exception.
            switch (valueArray.Length)
            {
                case 4:
                    vblock.high = MiscSupport.nfroma(valueArray[0]);
                    vblock.low = MiscSupport.nfroma(valueArray[1]);
                    vblock.start = MiscSupport.importTime(valueArray[2]);
                    vblock.end = MiscSupport.importTime(valueArray[3]);
                    break;
                case 7:
                    vblock.high = MiscSupport.nfroma(valueArray[1]);
                    vblock.low = MiscSupport.nfroma(valueArray[3]);
                    vblock.start = MiscSupport.importTime(valueArray[5]);
                    vblock.end = MiscSupport.importTime(valueArray[6]);
                    break;
            }

            if (vblock.start == default(DateTime) && vblock.end == default(DateTime))
            {
                throw new Exception("Invalid time encountered");
            }

            return vblock;
        }

        public void VolumneBlocksFromString(string s)
        {
            _vBlocks.Clear();
            if (s == "") return;
            var blockArray = s.Split(';');
            foreach (var block in blockArray)
            {
                // An exception from Decode stops the loop, leaving the blocks added before the bad
                // one in the list.
                _vBlocks.Add(Decode(block));
            }
        }
    }
}
