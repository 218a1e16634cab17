// STUB (skeleton): written by the Fast NTFS scan issue.
return 1;
