/*
 * Loads the WPF resource dictionary from the assembly's Resources.xaml on first access and returns
 * that cached instance on later reads.
 */
using System;
using System.Windows;

namespace Autodesk.AutoCAD.AcCloudAccess
{
	internal class Module
	{
		private static ResourceDictionary m_resourceDictionary;
		internal static ResourceDictionary Resources
		{
			get
			{
				if (m_resourceDictionary == null)
					m_resourceDictionary = (ResourceDictionary)Application.LoadComponent(new Uri("/AcCloudAccess;component/Resources/Resources.xaml", UriKind.Relative));

				return m_resourceDictionary;
			}
		}
	}
}
