/*
 * Exception subclass that carries only a message string, with no extra state.
 */
using System;
using UnityEngine;

namespace PeakSkin
{
    internal sealed class FbxError : Exception
    {
        public FbxError(string message) : base(message) { }
    }
}
