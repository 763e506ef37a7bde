using System.Collections.Generic;
using CMGraphView.Model;
using CymeTec;

namespace DordaLio.Model
{
    /// <summary>
    /// Creates the crystals and patterns of the program, each pattern with its serie in the graph
    /// model; a crystal pattern's serie is drawn from the crystal's reflexions.
    /// </summary>
    public class CDPatternFactory : IPatternFactory
    {
        private readonly CMIGraphModel graphModel;

        /// <param name="preferences">The user's settings; the series take their style from the graph model.</param>
        /// <param name="graphModel">The graph model that draws the patterns.</param>
        public CDPatternFactory(CDPreferences preferences, CMIGraphModel graphModel)
        {
            this.graphModel = graphModel;
        }

        public CMCrystal NewCrystal()
        {
            return new CMCrystal();
        }

        public CDCrystalPattern NewCrystalPattern(CMCrystal crystal, string name, bool visible = true)
        {
            return CreateSerieForCrystalPattern(NewCrystalPatternWithoutSerie(crystal, name, visible), name, visible);
        }

        public CDObservedPattern NewObservedPattern(IList<DataPoint> points, string name, bool visible = true)
        {
            var pattern = new CDObservedPattern();
            pattern.InternalSerie = graphModel.AddObservedSerie(name, points);
            pattern.InternalSerie.Visible = visible;
            return pattern;
        }

        public CDMixturePattern NewMixturePattern(IList<DataPoint> points, string name, bool visible = true)
        {
            var pattern = new CDMixturePattern(null);
            pattern.InternalSerie = graphModel.AddMixtureSerie(name, points);
            pattern.InternalSerie.Visible = visible;
            return pattern;
        }

        /// <summary>A crystal pattern that has no serie yet; visible is taken when its serie is created.</summary>
        public CDCrystalPattern NewCrystalPatternWithoutSerie(CMCrystal crystal, string name, bool visible = true)
        {
            return new CDCrystalPattern(crystal) { Title = name };
        }

        /// <summary>Gives the pattern a serie drawn from the reflexions its crystal has.</summary>
        public CDCrystalPattern CreateSerieForCrystalPattern(CDCrystalPattern pattern, string name, bool visible = true)
        {
            pattern.InternalSerie = graphModel.AddSimulatedSerie(name, pattern.CalculateProfile(CDPlotSpecs.Instance, false));
            pattern.InternalSerie.Visible = visible;
            return pattern;
        }
    }
}
