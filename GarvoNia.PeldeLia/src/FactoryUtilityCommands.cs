/*
 * Three routed commands held as static singletons, one each for reading, writing and erasing a
 * chassis image.
 */
using System.Windows.Input;

namespace GarvoNia.PeldeLia
{
    class FactoryUtilityCommands
    {
        /// <summary>
        /// Created once in static initializers, so every read of a property returns the same
        /// command instance.
        /// </summary>
        private static RoutedUICommand _brainRead = new RoutedUICommand();
        private static RoutedUICommand _brainWrite = new RoutedUICommand();
        private static RoutedUICommand _brainErase = new RoutedUICommand();
        public static RoutedUICommand BrainRead
        {
            get { return _brainRead; }
        }

        public static RoutedUICommand BrainWrite
        {
            get { return _brainWrite; }
        }

        public static RoutedUICommand BrainErase
        {
            get { return _brainErase; }
        }
    }
}
