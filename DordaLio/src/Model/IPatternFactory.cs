// ReSharper disable once CheckNamespace
namespace DordaLio.Model {
   using System.Collections.Generic;

   using CymeTec;

   /// <summary>   Interface used to create various Pattern. </summary>
   public interface IPatternFactory {
      /// <summary>   Creates a new crystal. </summary>
      /// <returns>   The new crystal. </returns>
      CMCrystal NewCrystal();

      /// <summary>   Make a CMCrystal Pattern. </summary>
      /// <param name="crystal">  The crystal. </param>
      /// <param name="name"> The name. </param>
      /// <param name="visible">  true to show, false to hide. </param>
      /// <returns>   The new crystal pattern. </returns>
      CDCrystalPattern NewCrystalPattern(CMCrystal crystal, string name, bool visible = true);

      /// <summary>   Make a CMObserved Pattern. </summary>
      /// <param name="points">   The points. </param>
      /// <param name="name"> The name. </param>
      /// <param name="visible">  true to show, false to hide. </param>
      /// <returns>   The new observed pattern. </returns>
      CDObservedPattern NewObservedPattern(IList<DataPoint> points, string name,  bool visible = true);

      /// <summary>   Make a CMMixture Pattern. </summary>
      /// <param name="points">   The points. </param>
      /// <param name="name"> The name. </param>
      /// <param name="visible">  true to show, false to hide. </param>
      /// <returns>   The new mixture pattern. </returns>
      CDMixturePattern NewMixturePattern(IList<DataPoint> points, string name, bool visible = true);
   }
}
