/*
 * Contract for data that exposes a read-only DateTime timestamp.
 */
using System;

namespace CalvoRa.Model.Common
{

    public interface ITimestampedData
    {

        DateTime Timestamp
        {
            get;
        }

    }

}
