namespace Sdk { static class Placeholder { static void Main() { } } }
