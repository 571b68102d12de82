using UnityEngine;
using System;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Entities;
using GC.Shared;
using GC.Server.Fields;

namespace GC.Client.Fields
{
    /// <summary>
    /// Ein Eintrag der Belegung (Bauteil, Pflanze, Halbmesser, Körper, Abstand).
    /// </summary>
    internal sealed class Spec { public Piece Piece; public Plant Plant; public float Radius, Body, Step; }
}
