/*
 * Defines the WPF application class, whose empty constructor adds no startup logic.
 */
using System.Windows;

namespace CalroLin
{
   public partial class App : Application
   {
      public App()
      {
      }
   }
}
