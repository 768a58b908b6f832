/*
 * Defines an exception whose message is always the fixed text "manifest signature".
 */
using System;

namespace NG.Launcher;

public class ManifestSignatureException : Exception
{
    public ManifestSignatureException() : base("manifest signature")
    {
    }
}
