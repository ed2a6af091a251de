/*
 * Mutable 3D vector; Zero returns a new instance on every read, never a shared one.
 */
namespace DalvaLia.Models
{
    internal sealed class QuanelinVector3Dto
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public static QuanelinVector3Dto Zero => new QuanelinVector3Dto();
    }
}
