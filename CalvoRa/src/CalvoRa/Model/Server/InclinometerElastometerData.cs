/*
 * Pairs inclinometer readings with elastometer readings whose timestamps lie within 50 ms of each
 * other. Each resulting struct takes its timestamp from the inclinometer reading and may hold no
 * elastometer part. Combine walks both arrays in a single merge pass with one index per array, so
 * both inputs must be sorted by ascending timestamp for matches to be found; readings that find no
 * partner are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvoRa.Model.Common;

namespace CalvoRa.Model.Server
{
    public struct InclinometerElastometerData : ITimestampedData
    {
        private readonly InclinometerData inclinometer;

        private readonly ElastometerData? elastometer;

        public InclinometerElastometerData(InclinometerData inclinometerData)
        {
            this.inclinometer = inclinometerData;
            this.elastometer = null;
        }

        public InclinometerElastometerData(InclinometerData inclinometerData, ElastometerData elastometerData)
        {
            this.inclinometer = inclinometerData;
            this.elastometer = elastometerData;
        }

        public DateTime Timestamp => this.Inclinometer.Timestamp;

        public InclinometerData Inclinometer
        {
            get { return this.inclinometer; }
        }

        public ElastometerData? Elastometer
        {
            get { return this.elastometer; }
        }

        public static InclinometerElastometerData[] Combine(InclinometerData[] inclinometerData, ElastometerData[] elastometerData)
        {
            if(inclinometerData == null || inclinometerData.Length == 0)
                throw new ArgumentException("No inclinometer data!");
            if(elastometerData == null || elastometerData.Length == 0)
                throw new ArgumentException("No elastometer data!");

            var combinedData = new List<InclinometerElastometerData>(Math.Min(inclinometerData.Length, elastometerData.Length));

            // i indexes the inclinometer readings and m the elastometer readings; each reading is
            // used in at most one pair.
            int i = 0, m = 0;
            while(i < inclinometerData.Length && m < elastometerData.Length)
            {
                var inclino = inclinometerData[i];
                var elasto = elastometerData[m];

                // On a match both indices advance. Otherwise the side with the earlier timestamp
                // advances, because with sorted input it cannot match anything later on the other
                // side. For example, an inclinometer reading at 0 ms and an elastometer reading at
                // 120 ms cause the inclinometer reading to be skipped.
                if(Math.Abs((elasto.Timestamp - inclino.Timestamp).TotalMilliseconds) <= 50)
                {
                    combinedData.Add(new InclinometerElastometerData(inclino, elasto));
                    i++;
                    m++;
                }
                else if(inclino.Timestamp < elasto.Timestamp)
                {
                    i++;
                }
                else
                {
                    m++;
                }
            }

            return combinedData.ToArray();
        }


    }
}
