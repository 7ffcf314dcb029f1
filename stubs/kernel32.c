int fmfc_placeholder;
