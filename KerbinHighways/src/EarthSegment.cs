/*
 * Holds one earthwork segment from A to B whose height, width and bank vary linearly, and saves it
 * to or loads it from a ConfigNode.
 */
using System;
using UnityEngine;
namespace KerbinHighways
{
sealed class EarthSegment
{
 internal Vector3d A,B;
 /// <summary>
 /// A WidthB of NaN means the end width equals Width.
 /// </summary>
 internal double HeightA,HeightB,Width,WidthB=double.NaN,BankA,BankB;
 internal bool RoundStart=true,RoundEnd=true;
 internal bool CutOnly,Concrete;
 internal double EndWidth{get{return double.IsNaN(WidthB)?Width:WidthB;}}
 /// <summary>
 /// A t of 0 gives the A-end value and a t of 1 the B-end value.
 /// </summary>
 internal double BankAt(double t){return BankA+(BankB-BankA)*t;}
 internal double WidthAt(double t){return Width+(EndWidth-Width)*t;}
 internal ConfigNode Save()
 {
  ConfigNode n=new ConfigNode("EARTH");
  n.AddValue("a",Numbers.S(A.x)+","+Numbers.S(A.y)+","+Numbers.S(A.z));
  n.AddValue("b",Numbers.S(B.x)+","+Numbers.S(B.y)+","+Numbers.S(B.z));
  n.AddValue("bankA",Numbers.S(BankA));n.AddValue("bankB",Numbers.S(BankB));
  n.AddValue("concrete",Concrete);n.AddValue("ha",Numbers.S(HeightA));n.AddValue("hb",Numbers.S(HeightB));n.AddValue("width",Numbers.S(Width));
  // EndWidth is saved, so a loaded segment always has an explicit WidthB.
  n.AddValue("widthB",Numbers.S(EndWidth));n.AddValue("roundStart",RoundStart);n.AddValue("roundEnd",RoundEnd);
  n.AddValue("cutOnly",CutOnly);return n;
 }
 internal static EarthSegment Load(ConfigNode n)
 {
  // Missing numbers default to 0, and a missing widthB defaults to width. The round flags stay
  // true unless the value is "false", and the other flags are false unless it is "true". These
  // checks ignore case, so they also read back the capitalised booleans that Save writes.
  return new EarthSegment{A=Numbers.VD(n.GetValue("a")),B=Numbers.VD(n.GetValue("b")),BankA=Numbers.D(n.GetValue("bankA"),0),BankB=Numbers.D(n.GetValue("bankB"),0),
   HeightA=Numbers.D(n.GetValue("ha"),0),HeightB=Numbers.D(n.GetValue("hb"),0),Width=Numbers.D(n.GetValue("width"),0),
   WidthB=Numbers.D(n.GetValue("widthB"),Numbers.D(n.GetValue("width"),0)),RoundStart=!string.Equals(n.GetValue("roundStart"),"false",StringComparison.OrdinalIgnoreCase),
   RoundEnd=!string.Equals(n.GetValue("roundEnd"),"false",StringComparison.OrdinalIgnoreCase),CutOnly=string.Equals(n.GetValue("cutOnly"),"true",StringComparison.OrdinalIgnoreCase),
   Concrete=string.Equals(n.GetValue("concrete"),"true",StringComparison.OrdinalIgnoreCase)};
 }
}
}
