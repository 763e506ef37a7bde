/*
 * Print takes an object parameter, a document name and an Action<object> callback.
 */
using System;

namespace DordaLio.Services
{
	public interface IPrinting
	{
		void Print(object parameter, string documentName, Action<object> printImage);
	}
}
