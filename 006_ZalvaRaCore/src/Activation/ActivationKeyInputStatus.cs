/*
 * Lists the states an activation key entry can be in.
 */
using Torrotia.Licences.Contrats;

namespace ZalvaRa.Core.Activation;

public enum ActivationKeyInputStatus
{
    Empty,
    Incomplete,
    Valid,
    InvalidCharacter,
    TooLong,
}
