/*
 * Immutable struct pairing a link type name with its two labels. Its default value has all three
 * strings null.
 */
namespace ZaldaLor.Synchronizer.Models.Tfs
{
   public struct TfsLinkTypeWithLabels
   {
      public string TfsLinkType { get; }
      public string LabelA { get; }
      public string LabelB { get; }

      public TfsLinkTypeWithLabels ( string tfsLinkType, string labelA, string labelB )
      {
         TfsLinkType = tfsLinkType;
         LabelA = labelA;
         LabelB = labelB;
      }
   }
}
