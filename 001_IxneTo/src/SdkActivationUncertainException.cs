/*
 * Exception type for an SDK activation whose outcome could not be determined.
 */
using System;
using System.IO;

namespace IxneTo;

public sealed class SdkActivationUncertainException(string message, Exception inner)
    : IOException(message, inner);
