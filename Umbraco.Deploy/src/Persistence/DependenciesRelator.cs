namespace Umbraco.Deploy.Persistence
{
    // handles the one udi to many dependencies sql join
    public class DependenciesRelator
    {
        // needs to be used from the main mapping function, so it's internal
        internal SignatureDto A;

        // map
        //  sig = source
        //  dep = destination
        internal SignatureDto Map(SignatureDto sig, DependencyDto dep)
        {
            // note - do not reset A

            if (sig == null)
                return A;
            // Rows must arrive ordered by Udi; consecutive rows with the same Udi are merged into
            // one signature.
            if (A != null && A.Udi == sig.Udi)
            {
                A.DependencyDtos.Add(dep);
                // Null tells the mapper the current group is not finished yet.
                return null;
            }

            // key is different, stop and return the group
            var previous = A;
            // The incoming row starts a new group and the completed previous one is returned; on
            // the first row previous is null.
            A = sig;
            A.DependencyDtos.Add(dep);
            return previous;
        }
    }
}
