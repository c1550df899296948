// TEMPORARY: the Ipc helper replaces this file with the stand-in service.
return 0;
