namespace Valdevel.Print;
