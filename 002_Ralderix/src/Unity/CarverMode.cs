/*
 * Lists three modes: Carve, Add and Tear.
 */
using UnityEngine;
using Ralderix;
using Ralderix.Core;

namespace Ralderix.Unity;

internal enum CarverMode
{
    Carve,
    Add,
    Tear
}
