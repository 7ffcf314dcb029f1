/*
 * Holds a mutable result record whose fields are filled in elsewhere; every field starts at a
 * non-null default.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using FM.UI;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Bindable.Reference;
using SI.Core;
using SI.Input;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;
using Thread = System.Threading.Thread;

namespace FmFc;

internal sealed class SquadAnswer
{
    public bool Got;
    public long AgeMs;
    /// <summary>
    /// Strings start empty rather than null, so an unset record carries empty text.
    /// </summary>
    public string Root = "";
    public string Path = "";
    public string Kind = "";
    /// <summary>
    /// Each instance allocates its own lists, so records never share collections.
    /// </summary>
    public List<int> Ids = new();
    public List<SquadPick.ProjectedRow> ProjectedRows = new();
    public string Text = "";
    /// <summary>
    /// Defaults to -1 rather than 0, keeping an unset value distinct from index zero.
    /// </summary>
    public int TeamIndex = -1;
    public string Error = "";
}
