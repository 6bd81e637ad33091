// Stand-in for the Navisworks host API (not the real product): a 3x3 matrix.
namespace Autodesk.Navisworks.Api
{
    public class Matrix3
    {
        private readonly double[,] _values;

        // values is 3x3, indexed [row, column].
        public Matrix3(double[,] values)
        {
            _values = (double[,])values.Clone();
        }

        public static Matrix3 Identity { get; } = new Matrix3(new double[,]
        {
            { 1, 0, 0 },
            { 0, 1, 0 },
            { 0, 0, 1 }
        });

        public double Get(int row, int column)
        {
            return _values[row, column];
        }
    }
}
