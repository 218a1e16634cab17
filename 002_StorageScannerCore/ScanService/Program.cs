// STUB (skeleton): written by the Scan service issue.
return 1;
