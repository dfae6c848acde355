/*
 * Declares control of numbered test points: drive one high, low or toggled, drive all high or low,
 * and get a count.
 */
namespace GarvoNia.Chassis.Common
{
    public interface ITestPoint
    {
        #region Methods

        void High(int nTPNumber);

        void Low(int nTPNumber);

        void Toggle(int nTPNumber);

        void AllHigh();

        void AllLow();

        int Count();

        #endregion
    }
}
