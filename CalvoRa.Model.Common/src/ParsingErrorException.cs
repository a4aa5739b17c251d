/*
 * Wraps any exception raised during parsing under the fixed message "Parsing failed!", keeping the
 * original as the inner exception.
 */
using Mechanical3.Core;
using System;
using System.IO.Compression;

namespace CalvoRa.Model.Common
{
  public class ParsingErrorException : Exception
  {
    public ParsingErrorException(Exception innerException)
        : base("Parsing failed!", innerException)
    {
    }
  }
}
