namespace DordaLio.Services {
   using System;

   /// <summary>   Interface for printing. </summary>
   public interface IPrinting {
      /// <summary>   Prints. </summary>
      /// <param name="parameter">    The parameter. </param>
      /// <param name="documentName"> Name of the document. </param>
      /// <param name="printImage">   The function which will create image for printing document. </param>
      void Print(object parameter, string documentName, Action<object> printImage);
   }
}
